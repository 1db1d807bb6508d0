/*
 * Owns the link to the pinpad. It locates the pinpad by sending an echo frame to each serial port,
 * then frames commands with STX, a length, ETX and a CRC-32. It waits for the pinpad's ACK, reads
 * the reply frame, acknowledges it and parses it into a CommandResponse. Exchanges that wait for a
 * reply close the port afterwards, and a null port object makes the next Open probe the ports
 * again. CommandCounter and InitialKeyStatus come from the probe reply, and the static Logger set
 * through ConfigurePort is shared with the command classes.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.PinPadLibrary.Exceptions;

namespace TALVITRO.PinPadLibrary.Control
{
    public class Transport
    {
        protected static Transport instance = null;
        protected static readonly object padlock = new object();
        private PinpadSerialPort _serialPort;
        /// <summary>
        /// Read from tag 0x56 of the probe reply and copied by the commands into STAN; nothing in
        /// this class increments it.
        /// </summary>
        public int CommandCounter { get; set; }
        /// <summary>
        /// Taken from tag 0x55 of the probe reply; it is true when that tag's first byte is
        /// nonzero.
        /// </summary>
        public bool InitialKeyStatus { get; set; }
        private static ILog _Logger;
        public static ILog Logger { get { return _Logger; } }

        public Transport()
            : this(String.Empty, 115200, Parity.None, StopBits.One, 8)
        {
        }

        public Transport(string pPort)
            : this(pPort, 115200, Parity.None, StopBits.One, 8)
        {
        }


        /// <summary>
        /// The port name comes from probing every port. When no port answers, or probing throws,
        /// _serialPort stays null and the next Open probes again.
        /// </summary>
        protected Transport(string pPort, int pBaudRate, Parity pParity, StopBits pStopBits, int pDataBits)
        {
            try
            {
                var port = GetSerialPort();
                _serialPort = null;
                if (!String.IsNullOrEmpty(port))
                    _serialPort = new PinpadSerialPort(port, pBaudRate, pParity, pStopBits, pDataBits);
            }
            catch (Exception)
            {
                _serialPort = null;
            }
        }

        /// <summary>
        /// A null logger leaves the current one in place; because the logger is static, it serves
        /// every Transport.
        /// </summary>
        public static void ConfigurePort(ILog pLogger)
        {
            if (pLogger != null)
            {
                _Logger = pLogger;
            }
        }

        /// <summary>
        /// Reports only whether a port object exists, not whether the serial port is open; a found
        /// port stays non-null even while it is closed between exchanges.
        /// </summary>
        public bool IsOpen()
        {
            return (_serialPort != null);
        }

        /// <summary>
        /// Probes every port again and, on success, replaces the port object with one at default
        /// settings before opening it. Because _serialPort is set first, the nested Open call does
        /// not come back here.
        /// </summary>
        public void OpenPort()
        {
            try
            {
                var port = GetSerialPort();
                if (!String.IsNullOrEmpty(port))
                {
                    _serialPort = new PinpadSerialPort(port);
                    Open();
                }
            }
            catch (Exception)
            {
                _serialPort = null;
            }
        }

        /// <summary>
        /// Sends an echo (0x90, 0x02) with timeout value 2 to each port name in turn, allowing 500
        /// ms for the ACK and for the reply. It takes the first port whose reply carries a
        /// non-empty status tag 0x50.
        /// </summary>
        private string GetSerialPort()
        {
            var ports = System.IO.Ports.SerialPort.GetPortNames();
            string pinpadPort = null;
            var echoCommand = new PinPadCommand(new byte[] { 0x90, 0x02 });
            var settings = ConfigurationAgentSettings.Instance;
            var settingsContext = new PinPadTrxContext();
            echoCommand.AddData(0x01, new byte[] { 0x00, 0x02 });

            foreach(var port in ports)
            {
                // Probing goes through the normal send path, which needs _serialPort, so each
                // candidate becomes the current port while it is tested.
                _serialPort = new PinpadSerialPort(port);
                var response = SendAndReceiveCommand(echoCommand, 500);

                if(response != null)
                {
                    if(!String.IsNullOrEmpty(response.GetHexToAsciiTag(0x50)))
                    {
                        InitialKeyStatus = response.GetBooleanTag(0x55);
                        CommandCounter = response.GetIntegerTag(0x56);
                        pinpadPort = port;
                        _serialPort.Close();
                        break;
                    }
                }

            }

            // When no port answers, _serialPort stays null and the method returns an empty name,
            // which the callers treat as no pinpad found.
            if(String.IsNullOrEmpty(pinpadPort))
            {
                _serialPort = null;
                return String.Empty;
            }
            _serialPort.Close();
            return pinpadPort;
        }

        /// <summary>
        /// Returns true only when a port object exists and its serial port is open.
        /// PinpadSerialPort.Open swallows open failures, so this result must be checked, and a log
        /// entry is the only record of the failure.
        /// </summary>
        protected bool Open()
        {
            if (_serialPort == null)
            {
                OpenPort();
                if (_serialPort == null)
                    return false;
            }

            if (_serialPort.IsOpen)
                return true;
            _serialPort.Open();
            if (!_serialPort.IsOpen && _Logger != null)
                _Logger.LogError("No se pudo encontrar el Pinpad.");

            return _serialPort.IsOpen;
        }

        /// <summary>
        /// Fire-and-forget: sends without waiting for an ACK and leaves the port open. When the
        /// port cannot be opened, nothing is sent and nothing is reported.
        /// </summary>
        public void SendCommand(PinPadCommand command)
        {
            Open();
            if (_serialPort != null && _serialPort.IsOpen)
                SendCommand(command.ToByte());
        }

        /// <summary>
        /// Returns true when the pinpad answers the frame with an ACK within the timeout; the port
        /// is closed afterwards.
        /// </summary>
        public bool SendCommand(PinPadCommand command, int timeout)
        {
            var result = false;

            Open();

            if (_serialPort != null && _serialPort.IsOpen)
            {
                result = SendCommand(command.ToByte(), timeout);
                _serialPort.Close();
            }
            return result;
        }

        /// <summary>
        /// Runs a full exchange: send, wait for the ACK, read one whole frame sized by its header,
        /// send an ACK back, close the port and parse. It returns null when the port cannot be
        /// opened, no ACK arrives, nothing is read or the reply is under 11 bytes. Malformed or
        /// mismatched replies throw from Parser.
        /// </summary>
        public CommandResponse SendAndReceiveCommand(PinPadCommand command, int timeout)
        {
            var buffer = new List<byte>();

            Open();
            
            if (_serialPort != null && _serialPort.IsOpen)
            {
                CommandResponse result = null;
                if (SendCommand(command.ToByte(), timeout))
                {
                    var resp = _serialPort.Read(-1, timeout);
                    if (resp != null)
                    {
                        buffer.AddRange(resp);

                        if (_serialPort.IsOpen)
                        {
                            // The reply is acknowledged before parsing, so the pinpad gets its ACK
                            // even if parsing later throws.
                            _serialPort.Write((byte)ControlCodesAscii.ACK);
                            _serialPort.Close();
                        }
                        result = Parser(buffer, command);
                    }
                }
                // Closing here again covers the paths where no ACK or no reply came.
                _serialPort.Close();
                return result;
            }
            else
            {
                if (_Logger != null)
                    _Logger.LogError("Error al comunicar con el pinpad.");
                return null;
            }
        }

        /// <summary>
        /// The frame is STX, the payload length as two big-endian bytes, the payload, ETX, then a
        /// CRC-32 over everything before it. For example, a 12-byte payload gives length bytes
        /// 0x00, 0x0C and a 20-byte frame.
        /// </summary>
        private void SendCommand(byte[] pCommand)
        {
            var buffer = new List<byte>();
            buffer.Add((byte)ControlCodesAscii.STX);
            buffer.Add((byte)(pCommand.Length / 256));
            buffer.Add((byte)(pCommand.Length % 256));
            buffer.AddRange(pCommand);
            buffer.Add((byte)ControlCodesAscii.ETX);
            buffer.AddRange(ExtensionMethods.GetCRC32(buffer.ToArray()));
            _serialPort.Write(buffer.ToArray(), 0, buffer.Count);
            // No reply is read here, so any Read that is still waiting gets released.
            _serialPort.Unblock();
        }

        private bool SendCommand(byte[] pCommand, int timeout)
        {
            var buffer = new List<byte>();
            buffer.Add((byte)ControlCodesAscii.STX);
            buffer.Add((byte)(pCommand.Length / 256));
            buffer.Add((byte)(pCommand.Length % 256));
            buffer.AddRange(pCommand);
            buffer.Add((byte)ControlCodesAscii.ETX);
            buffer.AddRange(ExtensionMethods.GetCRC32(buffer.ToArray()));
            _serialPort.Write(buffer.ToArray(), 0, buffer.Count);
            // A single byte is read; anything other than ACK, including a timeout that reads as 0,
            // counts as a failure.
            return _serialPort.Read(timeout) == (byte)ControlCodesAscii.ACK;
        }

        /// <summary>
        /// The reply is laid out by index: 0 is STX, 1-2 the length, 3-9 the bytes that precede the
        /// command, 10 the command, 11 the subcommand and 12 the tag count. Each tag then has an
        /// ID, a two-byte big-endian length and its value, and the frame ends with ETX and four CRC
        /// bytes.
        /// </summary>
        private CommandResponse Parser(List<byte> pBytesMessage, PinPadCommand pCommand)
        {
            // With fewer than 11 bytes the STX, ETX and CRC positions cannot all be checked, so
            // the reply is treated as absent rather than malformed.
            if (pBytesMessage.Count < 11)
            {
                if (_Logger != null)
                    _Logger.LogWarning("La respuesta incompleta.");
                return null;
            }
            var lCRCmessage = new byte[4];
            pBytesMessage.CopyTo(pBytesMessage.Count - 4, lCRCmessage, 0, 4);
            // The CRC is recomputed over every byte up to and including ETX and compared with the
            // last four bytes, the same way SendCommand builds it.
            if ((pBytesMessage[0] != (byte)ControlCodesAscii.STX)
                || (pBytesMessage[pBytesMessage.Count - 5] != (byte)ControlCodesAscii.ETX)
                || (!ExtensionMethods.IsEqual(ExtensionMethods.GetCRC32(pBytesMessage.ToArray(), 0, pBytesMessage.Count - 4), lCRCmessage
                )))
            {

                if (_Logger != null)
                    _Logger.LogWarning(String.Format("Estructura del mensaje no válaida (STX, ETX o CRC). {0:X8}", lCRCmessage));
                throw new MessageFormatException("Estructura del mensaje no válaida (STX, ETX o CRC).");
            }

            // lDataEnd is the index of ETX, and it must be at least 13 so that the tag count at
            // index 12 lies inside the data. For example, a reply with no tags is 18 bytes long,
            // which gives lDataEnd 13.
            var lDataEnd = pBytesMessage.Count - 5;
            if (lDataEnd < 13)
            {
                if (_Logger != null)
                    _Logger.LogWarning("Longitud del mensaje no válida.");
                throw new MessageFormatException("Longitud del mensaje no válida.");
            }

            var lResponse = new CommandResponse();
            lResponse.Command = pBytesMessage[10];
            lResponse.Subcommand = pBytesMessage[11];
            // A reply to a different command is rejected with CommandException instead of being
            // returned.
            if (pCommand.Command != lResponse.Command
                || pCommand.SubCommand != lResponse.Subcommand)
            {

                if (_Logger != null)
                    _Logger.LogWarning("La respuesta no corresponde al comando enviado.");
                throw new CommandException("La respuesta no corresponde al comando enviado.");
            }

            var lDataCount = pBytesMessage[12];
            var pos = 13;
            for (int i = 0; i < lDataCount; i++)
            {
                // The tag ID and its length must lie before ETX. For example, at pos 13 a tag 0x50
                // with length bytes 0x00, 0x02 spans indices 13 to 17 and moves pos to 18.
                if (pos + 3 > lDataEnd)
                {
                    if (_Logger != null)
                        _Logger.LogWarning("Datos del mensaje incompletos.");
                    throw new MessageFormatException("Datos del mensaje incompletos.");
                }
                byte lTagID = pBytesMessage[pos++];
                var lTagLength = pBytesMessage[pos] * 256 + pBytesMessage[pos + 1];
                pos += 2;
                // The value must end at or before ETX, and any bytes after the last declared tag,
                // before ETX, are ignored.
                if (lTagLength > lDataEnd - pos)
                {
                    if (_Logger != null)
                        _Logger.LogWarning("Datos del mensaje incompletos.");
                    throw new MessageFormatException("Datos del mensaje incompletos.");
                }
                var lTagValue = new byte[lTagLength];
                pBytesMessage.CopyTo(pos, lTagValue, 0, lTagLength);
                // A repeated tag ID makes Dictionary.Add throw ArgumentException.
                lResponse.Data.Add(lTagID, lTagValue);
                pos += lTagLength;
            }
            return lResponse;
        }
    }
}
