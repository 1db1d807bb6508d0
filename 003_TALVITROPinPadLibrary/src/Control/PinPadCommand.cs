using System;
using System.Collections.Generic;
using System.Text;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.PinPadLibrary.Exceptions;

namespace TALVITRO.PinPadLibrary.Control
{
    /// <summary>
    /// Clase para generar la secuencia de bytes de la estructura del comando del pinpad.
    /// </summary>
    public class PinPadCommand
    {

        /// <summary>
        /// Comando de operación correspondiente al comando.
        /// </summary>
        private byte _Command;
        public byte Command
        {
            get { return _Command; }
        }

        /// <summary>
        /// Sub-comando de operación correspondiente al comando.
        /// </summary>
        private byte _Subcommand;
        public byte SubCommand
        {
            get { return _Subcommand; }
        }

        /// <summary>
        /// Datos para el comando de acuerdo con su parameterization para cada comando. 
        /// </summary>
        private Dictionary<byte, byte[]> _CommandData;

        /// <summary>
        /// Command and subcommand are the two bytes the reply must echo back for Parser to accept
        /// it.
        /// </summary>
        public PinPadCommand(byte pCommand, byte pSubcommand)
        {
            _Command = pCommand;
            _Subcommand = pSubcommand;
        }

        /// <summary>
        /// Only the first two bytes are used; a shorter array throws.
        /// </summary>
        public PinPadCommand(byte[] pCommand)
            : this(pCommand[0], pCommand[1])
        {
        }

        /// <summary>
        /// Adding the same parameter twice throws, because Dictionary.Add rejects duplicate keys.
        /// </summary>
        public void AddData(byte pParameter, byte[] pValue)
        {
            if (_CommandData == null)
                _CommandData = new Dictionary<byte, byte[]>();
            _CommandData.Add(pParameter, pValue);
        }

        /// <summary>
        /// Four bytes, big-endian on any host: 300 becomes 00 00 01 2C.
        /// </summary>
        public void AddData(byte pParameter, int pValue)
        {
            if (_CommandData == null)
                _CommandData = new Dictionary<byte, byte[]>();
            var bytesOfValue = BitConverter.GetBytes(pValue);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytesOfValue);
            _CommandData.Add(pParameter, bytesOfValue);
        }

        public void AddData(byte pParameter, string pValue)
        {
            if (_CommandData == null)
                _CommandData = new Dictionary<byte, byte[]>();
            _CommandData.Add(pParameter, pValue.GetBytes());
        }

        /// <summary>
        /// Retorna la secuencia de bytes que componen la estructura del comando que se va enviar al pinpad.
        /// </summary>
        public byte[] ToByte()
        {
            var resultBytes = new List<byte>();
            // Every command body starts with the current time in BCD, so two builds of the same
            // command differ.
            resultBytes.AddRange(ExtensionMethods.DatetoBCD(DateTime.Now));
            resultBytes.Add(_Command);
            resultBytes.Add(_Subcommand);
            // The count includes entries with null values, which are skipped below, so the count
            // can exceed the entries written.
            resultBytes.Add((byte)(_CommandData != null ? _CommandData.Count : 0));
            if (_CommandData != null && _CommandData.Count > 0)
            {
                foreach (var data in _CommandData)
                {
                    if (data.Value != null)
                    {
                        resultBytes.Add(data.Key);
                        // Two-byte big-endian length: 300 bytes gives 0x01 0x2C; values of 65536
                        // bytes or more wrap.
                        resultBytes.Add((byte)(data.Value.Length / 256));
                        resultBytes.Add((byte)(data.Value.Length % 256));
                        resultBytes.AddRange(data.Value);
                    }
                }
            }
            return resultBytes.ToArray();
        }
    }
}
