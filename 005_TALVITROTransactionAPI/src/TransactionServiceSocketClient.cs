/*
 * Sends a transaction context over TCP as a length-prefixed frame and reads framed replies,
 * storing each parsed reply as the context's Result. A frame is a two-byte big-endian total
 * length, the payload text and a trailing 0x03 byte, so a 16-byte payload travels as 19 bytes
 * starting 0x00 0x13. ProcessTransaction opens a fresh socket in Send, reads in ReceiveData until
 * the received bytes end on a whole frame, and then always closes the socket. The buffer, byte
 * count and context are instance state reset on each call, so calls on one instance must not
 * overlap.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TALVITRO.TransactionAPI.Context;

namespace TALVITRO.TransactionAPI
{
    using TALVITRO.TransactionAPI.Helpers;

    /// <summary>
    /// Esta clase es responsable de la comunicacion a nivel de socket
    /// </summary>
    internal class TransactionServiceSocketClient : IDisposable
    {
        /// <summary>
        /// Starting receive buffer size; the buffer grows to a frame's header length when that is
        /// larger and is reset to this size after each frame.
        /// </summary>
        private const int DEFAULT_BUFFER_SIZE = 3500;
        /// <summary>
        /// Frame terminator; it must be the last byte of every frame, at the position the header
        /// length gives.
        /// </summary>
        private const byte ASCII_SEPARADOR_FIN_MSG = 0x03;
        readonly ILog _Logger;
        private Socket _socket;
        private byte[] _buffer;
        /// <summary>
        /// Number of valid bytes at the start of _buffer, including bytes carried over after a
        /// previous frame.
        /// </summary>
        private Int32 _bytesRead;
        private readonly ConfigurationApiSettings _ConfigurationApiSettings;
        /// <summary>
        /// Processor reads Result from this context after ProcessTransaction returns or throws.
        /// </summary>
        internal TransactionContext _TransactionContext;


        internal TransactionServiceSocketClient(ConfigurationApiSettings pConfigurationApiSettings, ILog logger)
        {
            _ConfigurationApiSettings = pConfigurationApiSettings;
            _Logger = logger;
        }

        /// <summary>
        /// Send and ReceiveData throw on socket errors or invalid frames; the finally closes the
        /// socket in every case before the exception reaches Processor.
        /// </summary>
        internal void ProcessTransaction(TransactionContext transactionContext)
        {
            _TransactionContext = transactionContext;
            // A fresh buffer and zero count keep bytes from an earlier transaction out of this
            // reply.
            _buffer = new byte[DEFAULT_BUFFER_SIZE];
            _bytesRead = 0;
            try
            {
                Send();
                ReceiveData();
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Realiza la conexion del socket.
        /// </summary>
        private Boolean IsConnected()
        {
            // A new socket is created on every call; Connect throws when the server can't be
            // reached, so a failed connection leaves through an exception.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint _remoteEndPoint = new IPEndPoint(IPAddress.Parse(_ConfigurationApiSettings.IPAddress), _ConfigurationApiSettings.TcpPort);
            // Seconds from the settings become milliseconds for each Receive call; a timeout makes
            // Receive throw SocketException, and 0 waits without limit.
            _socket.ReceiveTimeout = _ConfigurationApiSettings.ConnectionTimeOut * 1000;
            _socket.Connect(_remoteEndPoint);
            if (_socket.Connected)
            {
                // Logging problems are caught so they cannot stop the connected socket from being
                // used.
                try
                {
                    _Logger.LogWarning(string.Format("Socket Cliente conectado a conectado hacia {0}:{1} local: {2}.",
                    _ConfigurationApiSettings.IPAddress, _ConfigurationApiSettings.TcpPort, _socket.LocalEndPoint.ToString()));
                }
                catch (Exception e)
                {
                    _Logger.LogError("Error:" + e);
                }
                return true;
            }
            return false;
        }

        private void Disconnect()
        {
            if (_socket != null)
            {
                // Shutdown is only called on a connected socket; Close runs either way to release
                // it.
                if (_socket.Connected)
                {
                    _socket.Shutdown(SocketShutdown.Both);
                }
                _socket.Close();
                _Logger.LogWarning("Socket cliente desconectado.");
            }
        }

        private void Send()
        {
            if (IsConnected())
            {
                // The context text is framed here; characters outside ASCII are sent as '?' by
                // Encoding.ASCII.
                byte[] szMensaje = GetBytesToSend(_TransactionContext.ToString());
                _socket.Send(szMensaje, szMensaje.Length, SocketFlags.None);
                try
                {
                    string responseLogString = String.Format(">>Enviado: \t {0}-{1} por {2}:{3} local: {4}.", _TransactionContext.NoTicket, _TransactionContext.ToString(),
                    _ConfigurationApiSettings.IPAddress, _ConfigurationApiSettings.TcpPort, _socket.LocalEndPoint.ToString());
                    _Logger.LogInfo(responseLogString);
                }
                catch (Exception e)
                {
                    _Logger.LogError("Error:" + e);
                }
            }
            else
            {
                try
                {
                    _Logger.LogError(string.Format("<<Enviado Error: \t {0} por {1}:{2} local: {3}.", _ConfigurationApiSettings.IPAddress, _ConfigurationApiSettings.TcpPort, _ConfigurationApiSettings.ToString(), _socket.LocalEndPoint.ToString()));
                }
                catch (Exception e)
                {
                    _Logger.LogError("Error:" + e);
                }
            }
        }

        private void ReceiveData()
        {
            // Without a socket there is nothing to read from.
            if (_socket == null)
            {
                Disconnect();
                return;
            }
            Int32 index;
            do
            {
                index = -1;
                // Bytes carried from the last frame are read first; received ones go after them
                // until the header's length has arrived.
                if (_bytesRead < 2 || _bytesRead < Convert.ToInt32(_buffer[0]) * 256 + Convert.ToInt32(_buffer[1]))
                {
                    // Receives into the free space after the bytes already held, up to the end of
                    // the buffer.
                    Int32 lReceived = _socket.Receive(_buffer, _bytesRead, _buffer.Length - _bytesRead, SocketFlags.None);
                    // 0 on peer close returns without setting a further Result.
                    if (lReceived == 0)
                    {
                        return;
                    }
                    _bytesRead += lReceived;
                }
                if (_bytesRead < 2)
                {
                    // No se tiene el tamaño del mensaje.
                    continue;
                }
                // Example: header bytes 0x01 0x2C give 1*256+44 = 300 bytes in the whole frame,
                // header and terminator included.
                Int32 mensajeLength = Convert.ToInt32(_buffer[0]) * 256 + Convert.ToInt32(_buffer[1]);

                // El mensaje debe contener al menos el encabezado y el delimitador de fin.
                if (mensajeLength < 3)
                {
                    _Logger.LogInfo("No es un mensaje valido, error al procesar los datos recibidos del Switch");
                    // Throwing ends the exchange; ProcessTransaction closes the socket and
                    // Processor reports code 112.
                    throw new ApplicationException("No es un mensaje valido, error al procesar los datos recibidos del Switch");
                }

                // When fewer bytes than the header length have arrived, index stays -1 and the
                // loop receives more, in a buffer that holds the whole frame.
                if (mensajeLength > _buffer.Length)
                {
                    // Array.Resize keeps the bytes already received, so the next Receive continues
                    // right after them.
                    Array.Resize(ref _buffer, mensajeLength);
                }
                if (_bytesRead >= mensajeLength)
                {
                    // si se tienen los catracteres de final entonces se estan recibiendo todos los caracteres del mensaje
                    if (_buffer[mensajeLength - 1] == ASCII_SEPARADOR_FIN_MSG)
                    {
                        // index marks the terminator of the first complete frame in the buffer.
                        index = mensajeLength - 1;
                    }
                    else // El caracter de fin no está donde indica el encabezado.
                    {
                        _Logger.LogInfo("No es un mensaje valido, error al procesar los datos recibidos del Switch");
                        throw new ApplicationException("No es un mensaje valido, error al procesar los datos recibidos del Switch");
                    }
                }

                if (index >=  0)
                {
                    var _trama = new byte[index + 1];
                    Buffer.BlockCopy(_buffer, 0, _trama, 0, index + 1);
                    // Bytes beyond the first frame are carried to the start of a new buffer, and
                    // the loop repeats only if they exist; they are read as the next frame.
                    if (_bytesRead > index + 1)
                    {
                        var _mensajesRestantesLote = new byte[_bytesRead - (index + 1)];
                        Buffer.BlockCopy(_buffer, index + 1, _mensajesRestantesLote, 0, _bytesRead - (index + 1));

                        _buffer = new byte[DEFAULT_BUFFER_SIZE];
                        Buffer.BlockCopy(_mensajesRestantesLote, 0, _buffer, 0, _bytesRead - (index + 1));
                        _bytesRead -= (index + 1);
                    }
                    else
                    {
                        _buffer = new byte[DEFAULT_BUFFER_SIZE];
                        _bytesRead = 0;
                    }
                    // Each extracted frame is parsed in turn, so with several frames the last one
                    // processed sets Result.
                    ProcessCompletedMessages(_trama);
                }
            }
            while ((index < 0) || _bytesRead > 0);
        }

        /// <summary>
        /// Logs, validates and parses a complete frame. fin starts at the last index, so the first
        /// message taken is the whole array and the loop then ends.
        /// </summary>
        private void ProcessCompletedMessages(byte[] messages)
        {
            var fin = messages.Length - 1;
            while (fin >= 0)
            {
                var _message = new byte[fin + 1];
                Buffer.BlockCopy(messages, 0, _message, 0, fin + 1);
                if (messages.Length > fin + 1)
                {
                    var _remainingTrama = new byte[messages.Length - (fin + 1)];
                    Buffer.BlockCopy(messages, fin + 1, _remainingTrama, 0, messages.Length - (fin + 1));
                    messages = new byte[_remainingTrama.Length];
                    Buffer.BlockCopy(_remainingTrama, 0, messages, 0, _remainingTrama.Length);
                    fin = Array.IndexOf(messages, ASCII_SEPARADOR_FIN_MSG);
                }
                else
                {
                    fin = -1;
                }

                Encoding latin = Encoding.GetEncoding("ISO-8859-1"); // Latin alphabet no. 1, ISO-8859-1
                // Skips the two header bytes and the terminator, so a 19-byte frame yields its 16
                // payload characters.
                string responseLogString = latin.GetString(_message, 2, _message.Length - 3);
                try
                {
                    string _responseString = string.Format("<<Recibido: \t {0} por {1}:{2} local: {3}.", responseLogString,
                        _ConfigurationApiSettings.IPAddress, _ConfigurationApiSettings.TcpPort,
                        _socket.LocalEndPoint.ToString());
                    _Logger.LogInfo(_responseString);
                }
                catch (Exception e)
                {
                    _Logger.LogError("Error:" + e);
                }

                // Checked after logging so an invalid reply still reaches the log; failure throws
                // and leaves Result unchanged.
                if (!IsValidMessage(_message))
                {
                    _Logger.LogInfo("No es un mensaje valido, error al procesar los datos recibidos del Switch");
                    throw new ApplicationException("No es un mensaje valido, error al procesar los datos recibidos del Switch");
                }
               // Each valid message replaces any Result already set on the context.
               _TransactionContext.Result = new TransactionResult(responseLogString);
            }
        }

        private bool IsValidMessage(byte[] trama)
        {
            // The header must equal the actual frame size; 0x00 0x13 requires exactly 19 bytes.
            int lTrama = Convert.ToInt32(trama[0]) * 256 + Convert.ToInt32(trama[1]);
            // validar que la longitud real de la trama sea igual a la indicada en la cabecera
            if (lTrama != trama.Length)
            {
                _Logger.LogError(string.Format("La longitud real del mensaje recibido ({0} caracteres) no concuerda " +
                    "con la longitud indicada en el encabezado ({1} caracteres). Mensaje: '{2}'", trama.Length,
                    lTrama, Encoding.ASCII.GetString(trama)));

                return false;
            }

            // validar que la trama recibida tenga los caracteres de delimitación apropiados
            if (trama[trama.Length - 1] != ASCII_SEPARADOR_FIN_MSG)
            {
                _Logger.LogError(string.Format("El mensaje no incluye los caracteres delimitadores apropiados. Mensaje: {0}", Encoding.ASCII.GetString(trama)));
                return false;
            }

            return true;
        }

        private byte[] GetBytesToSend(string szData)
        {
            int iCantBytes = Encoding.ASCII.GetByteCount(szData);
            byte[] ASCIIBytes = new byte[iCantBytes + 3]; // +3 para tener los caracteres de encabezado y delimitador
            // Convert.ToInt16 throws OverflowException when the payload length plus 3 exceeds
            // 32767.
            short longitudMensajeTotal = Convert.ToInt16(iCantBytes + 3);

            // Encabezado
            ASCIIBytes[0] = Convert.ToByte(longitudMensajeTotal / 256);
            // Big-endian header: a total of 300 gives 300/256 = 1 and 300%256 = 44.
            ASCIIBytes[1] = Convert.ToByte(longitudMensajeTotal % 256);

            // Writes the payload after the header at index 2; ASCII uses one byte per character,
            // so it fills exactly iCantBytes bytes before the terminator.
            Encoding.ASCII.GetBytes(szData, 0, szData.Length, ASCIIBytes, 2); // Copiar mensaje

            // Delimitador
            ASCIIBytes[ASCIIBytes.Length - 1] = ASCII_SEPARADOR_FIN_MSG;
            return ASCIIBytes;

        }


        public void Dispose()
        {
        }
    }
}
