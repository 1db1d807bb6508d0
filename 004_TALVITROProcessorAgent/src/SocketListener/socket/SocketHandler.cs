/*
 * Serves one till connection: reads framed messages from the socket, processes each on a pool
 * thread through an IProcessTransactionService, and sends the reply through SocketPoolManager.
 * Frames start with a two-byte big-endian length and, when ExistsCharacterEndMessage is set, end
 * with byte 0x03; ReceiveData assembles them in a shared buffer and keeps reading, while
 * ProcessCompletedMessages checks, unwraps and processes each one. An inactivity timer, restarted
 * on every receive, closes the socket when the till stays silent, and closing also removes the
 * handler from SocketPoolManager.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.CustomException;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.ProcessorAgent.Services;
using TALVITRO.ProcessorAgent.SocketListener.net;
using TALVITRO.TransactionLibrary.Communication;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Timers;

namespace TALVITRO.ProcessorAgent.SocketListener.socket
{
    public class SocketHandler: ISocketHandler, IDisposable
    {
        /// <summary>
        /// A frame must fit in this buffer; with an end character, a header above this size is
        /// rejected.
        /// </summary>
        private const int DEFAULT_BUFFER_SIZE = 3500;
        /// <summary>
        /// Marks a frame's last byte when ExistsCharacterEndMessage is set, and is the delimiter
        /// searched for in ProcessCompletedMessages.
        /// </summary>
        private const byte ASCII_SEPARADOR_FIN_MSG = 0x03;

        private Socket _socket;
        private readonly Timer _inactivityTimer;
        private readonly ConfigurationSocketListener _configurationSocketServer;
        /// <summary>
        /// _buffer and _bytesRead hold bytes not yet cut into frames; only one receive is
        /// outstanding at a time, as each BeginReceive is issued after the previous data is
        /// handled.
        /// </summary>
        private byte[] _buffer;
        private int _bytesRead;
        private readonly int _connectionId;
        private readonly string _remoteEndPoint;
        private readonly ILog log;

        /// <summary>
        /// Must hold two services before messages arrive: index 0 serves messages the first
        /// TransactionContext constructor accepts, index 1 those it rejects.
        /// </summary>
        public List<IProcessTransactionService> ProcessTransaction { get; set; }

        public SocketHandler(Socket socket, int connectionId, ConfigurationSocketListener pConfigurationSocketServer, ILog pLog)
        {
            _configurationSocketServer = pConfigurationSocketServer;

            _socket = socket;
            _buffer = new byte[DEFAULT_BUFFER_SIZE];
            _connectionId = connectionId;
            // InactivityTimeOut is in seconds and the timer takes milliseconds, so a setting of 60
            // gives 60000; counting starts before BeginReceive is called.
            _inactivityTimer = new Timer(_configurationSocketServer.InactivityTimeOut * 1000);
            _inactivityTimer.Elapsed += InactivityTimer_Elapsed;
            _inactivityTimer.Start();
            // The endpoint is captured now because it is still logged after the socket is closed
            // and set to null.
            _remoteEndPoint = _socket.RemoteEndPoint.ToString();

            this.log = pLog;

            ProcessTransaction = new List<IProcessTransactionService>();
        }

        /// <summary>
        /// Starts reading the till's messages; called once the handler has its services and is
        /// registered, so that its answer can be sent.
        /// </summary>
        public void BeginReceive()
        {
            _socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.None, ReceiveDataCallback, null);
        }

        public int SocketConnectionId => _connectionId;

        /// <summary>
        /// Becomes null once the handler is closed; SocketPoolManager checks for that before
        /// sending.
        /// </summary>
        public Socket Socket => _socket;

        public string RemoteEndPoint => _remoteEndPoint;
        /// <summary>
        /// Runs on the peer's close or on a receive error; errors while closing are only logged.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                _inactivityTimer.Stop();
                log.LogWarning(string.Format("El cliente <{0}>, {1} ha cerrado la conexion.", SocketConnectionId, _remoteEndPoint));
                CloseSocket();
            }
            catch (Exception ex)
            {
                this.log.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Closes the socket and unregisters the handler, on a client's close or on inactivity.
        /// </summary>
        private void CloseSocket()
        {
            if (_socket != null)
            {
                // A reset connection throws on Shutdown; it is closed all the same.
                try
                {
                    _socket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                }
                _socket.Close();
            }
            // A null socket lets a receive callback that arrives later see the connection is gone
            // and stop.
            _socket = null;
            SocketPoolManager.UnRegisterSocketHandler(this);
        }

        /// <summary>
        /// A socket closed or reset while the data is read ends the connection here, so that no
        /// exception leaves the I/O callback.
        /// </summary>
        private void ReceiveDataCallback(IAsyncResult ar)
        {
            try
            {
                ReceiveData(ar);
            }
            catch (Exception ex)
            {
                this.log.LogError(ex.ToString());
                this.Disconnect();
            }
        }

        private void ReceiveData(IAsyncResult ar)
        {
            // Any callback, even one reporting a close, restarts the inactivity countdown.
            this._inactivityTimer.Stop();
            _inactivityTimer.Start();
            // A handler already closed by the inactivity timer ends the receive chain here.
            if (this._socket == null)
            {
                return;
            }

            try
            {
                var bytesRead = this._socket.EndReceive(ar);
                // Zero bytes means the peer closed the connection in an orderly way.
                if (bytesRead == 0)
                {
                    this.Disconnect();
                    return;
                }
                // The earlier BeginReceive wrote at offset _bytesRead, so the total grows by the
                // count just read.
                this._bytesRead += bytesRead;
            }
            catch (Exception ex)
            {
                this.log.LogError(ex.ToString());
                this.Disconnect();
                return;
            }

            int indexOfEndMessage;
            // Each pass cuts at most one frame from the front of the buffer, and the loop repeats
            // while a frame was found and bytes remain, so several frames arriving in one read are
            // all taken.
            do
            {
                indexOfEndMessage = -1;
                if (_bytesRead < 2)
                {
                    // not enough bytes for even the header 
                    _socket.BeginReceive(_buffer, _bytesRead, _buffer.Length - _bytesRead, SocketFlags.None, ReceiveDataCallback, null);
                    return;
                }

                if (_configurationSocketServer.ExistsCharacterEndMessage)
                {
                    // The header is big-endian: bytes 0x00 0x0A give 10. In this mode the value
                    // counts the whole frame, so 10 means two header bytes, seven data bytes and
                    // 0x03 at index 9.
                    int lenHeader = (Convert.ToInt32(_buffer[0]) * 256) + Convert.ToInt32(_buffer[1]);
                    // A header of zero or larger than the buffer can never complete, so the
                    // buffered bytes are logged, discarded, and reading restarts from an empty
                    // buffer.
                    if (lenHeader < 1 || lenHeader > _buffer.Length)
                    {
                        string msgError = string.Format("-- error -- el tamaño indicado en la cabecera no es valido, remote endpoint:{0} ip:{1} datos:{2}", SocketConnectionId, _remoteEndPoint, Encoding.ASCII.GetString(_buffer, 0, _bytesRead));
                        log.LogError(msgError);
                        _buffer = new byte[DEFAULT_BUFFER_SIZE];
                        _bytesRead = 0;
                        _socket.BeginReceive(_buffer, _bytesRead, _buffer.Length - _bytesRead, SocketFlags.None, ReceiveDataCallback, null);
                        return;
                    }
                    // Once the whole frame is buffered, its last byte must be the end character,
                    // or the buffer is discarded as above.
                    if (_bytesRead >= lenHeader)
                    {
                        if (_buffer[lenHeader - 1] == ASCII_SEPARADOR_FIN_MSG)
                        {
                            indexOfEndMessage = lenHeader - 1;
                        }
                        else
                        {
                            string msgError = string.Format("-- error -- el caracter de fin de mensaje no se encuentra en la posicion definida, remote endpoint:{0} ip:{1} datos:{2}", SocketConnectionId, _remoteEndPoint, Encoding.ASCII.GetString(_buffer, 0, _bytesRead));
                            log.LogError(msgError);
                            _buffer = new byte[DEFAULT_BUFFER_SIZE];
                            _bytesRead = 0;
                            _socket.BeginReceive(_buffer, _bytesRead, _buffer.Length - _bytesRead, SocketFlags.None, ReceiveDataCallback, null);
                            return;
                        }
                    }
                    else
                    {
                        // Too few bytes so far: nothing is cut, the loop ends, and the final
                        // BeginReceive appends the rest after the bytes already held.
                        string msg = string.Format("-- Informacion -- Se recibe mensaje incompleto, remote endpoint:{0} ip:{1} datos:{2}", SocketConnectionId, _remoteEndPoint, Encoding.ASCII.GetString(_buffer, 0, _bytesRead));
                        log.LogError(msg);
                    }
                }
                else
                {
                    // Without an end character the frame is the header's length plus its two
                    // bytes; a shorter read waits for the rest.
                    int lenHeader = (Convert.ToInt32(_buffer[0]) * 256) + Convert.ToInt32(_buffer[1]);
                    if (_bytesRead >= lenHeader + 2)
                    {
                        // For a header of 0x00 0x05 the frame is 7 bytes and ends at index 6.
                        indexOfEndMessage = lenHeader + 1;
                    }
                }

                if (indexOfEndMessage >= 0)
                {
                    byte[] completedMessage = new byte[indexOfEndMessage + 1];
                    Buffer.BlockCopy(_buffer, 0, completedMessage, 0, indexOfEndMessage + 1);

                    // Bytes past the frame belong to the next message and move to the front of a
                    // fresh buffer, so the next pass reads its header at index 0; 25 bytes read
                    // with a 10-byte frame leave 15 and _bytesRead becomes 15.
                    if (_bytesRead > indexOfEndMessage + 1)
                    {
                        byte[] remainingBuff = new byte[_bytesRead - (indexOfEndMessage + 1)];
                        Buffer.BlockCopy(_buffer, indexOfEndMessage + 1, remainingBuff, 0, _bytesRead - (indexOfEndMessage + 1));
                        _buffer = new byte[DEFAULT_BUFFER_SIZE];
                        Buffer.BlockCopy(remainingBuff, 0, _buffer, 0, _bytesRead - (indexOfEndMessage + 1));
                        _bytesRead -= (indexOfEndMessage + 1);
                    }
                    else
                    {
                        _buffer = new byte[DEFAULT_BUFFER_SIZE];
                        _bytesRead = 0;
                    }

                    // Processing runs on a pool thread through the delegate's BeginInvoke, so
                    // reading continues at once; replies to frames from one read may therefore
                    // leave in any order.
                    ProcessCompletedMessageDelegate processCompletedMessageDelegate = ProcessCompletedMessages;
                    processCompletedMessageDelegate.BeginInvoke(completedMessage, (ar1) =>
                    {
                        try
                        {
                            // EndInvoke rethrows what ProcessCompletedMessages threw; only errors
                            // not caught inside it arrive here, and then the received frame is
                            // sent back to the till behind a new header.
                            processCompletedMessageDelegate.EndInvoke(ar1);
                        }
                        catch (Exception ex)
                        {

                            this.log.LogError(ex.ToString());
                            SocketPoolManager.SendResponseToClient(SocketConnectionId, System.Text.Encoding.ASCII.GetString(completedMessage), completedMessage);
                        }
                    }, null);
                }
            }
            while (indexOfEndMessage >= 0 && _bytesRead > 0);

            // Reading resumes at offset _bytesRead so that partial data already held is kept.
            _socket.BeginReceive(_buffer, _bytesRead, _buffer.Length - _bytesRead, SocketFlags.None, ReceiveDataCallback, null);

        }

        /// <summary>
        /// Called with one frame cut by ReceiveData. The loop always runs exactly once: the first
        /// pass takes the whole array as the message, leaving no remainder.
        /// </summary>
        private void ProcessCompletedMessages(byte[] messages)
        {
            int indexOfEndMessage = messages.Length - 1;
            while (indexOfEndMessage >= 0)
            {
                byte[] trama = new byte[indexOfEndMessage + 1];
                Buffer.BlockCopy(messages, 0, trama, 0, indexOfEndMessage + 1);

                if (messages.Length > indexOfEndMessage + 1)
                {
                    byte[] remainingBuff = new byte[messages.Length - (indexOfEndMessage + 1)];
                    Buffer.BlockCopy(messages, indexOfEndMessage + 1, remainingBuff, 0, messages.Length - (indexOfEndMessage + 1));
                    messages = new byte[remainingBuff.Length];
                    Buffer.BlockCopy(remainingBuff, 0, messages, 0, remainingBuff.Length);
                    indexOfEndMessage = Array.IndexOf(messages, ASCII_SEPARADOR_FIN_MSG);
                }
                else
                {
                    indexOfEndMessage = -1;
                }

                // Frames that fail the length check go to ProcessInvalidMessage and get no reply
                // from this handler.
                if (IsValidLenght(trama))
                {
                    try
                    {
                        // Errors from processing are logged here; ProcessValidMessage has already
                        // sent a reply from its finally block.
                        ProcessValidMessage(ClearValidMessage(trama));
                    }
                    catch (Exception ex)
                    {
                        this.log.LogError(ex.ToString());
                    }
                }
                else
                {
                    ProcessInvalidMessage(trama);
                }
            }
        }

        /// <summary>
        /// Parses the frame's payload into a TransactionContext, falling back to the second
        /// constructor and second service when the first parse throws, runs the service, and always
        /// replies.
        /// </summary>
        private void ProcessValidMessage(byte[] trama)
        {
            TransactionResult transactionResult = new TransactionResult();
            TransactionContext transactionContext = new TransactionContext();
            // Each message keeps its own service, as messages of one connection run at once.
            IProcessTransactionService processTransaction;
            try
            {

                try
                {
                    transactionContext = new TransactionContext(System.Text.Encoding.ASCII.GetString(trama), ConfigurationAgentSettings.Instance);
                    transactionContext.ConnectionId = _connectionId.ToString();
                    processTransaction = this.ProcessTransaction[0];


                }
                catch (Exception)
                {
                    // Any exception from the first parse, or from indexing an empty service list,
                    // lands here; if this path throws too, the error passes through the finally
                    // block, so the till still gets a reply, with empty fields.
                    transactionContext = new TransactionContext(ConfigurationAgentSettings.Instance, System.Text.Encoding.ASCII.GetString(trama));
                    transactionContext.ConnectionId = _connectionId.ToString();
                    processTransaction = this.ProcessTransaction[1];

                }
                // A null return becomes an empty result. The ticket, response code, message and
                // authorization number are then taken from the context, replacing whatever the
                // service put on the returned object; its other fields are kept.
                transactionResult = processTransaction.Process(transactionContext) ?? new TransactionResult();
                transactionResult.Ticket = transactionContext.Ticket;
                transactionResult.ResponseCode = transactionContext.ResponseCode;
                transactionResult.ResponseMessage = transactionContext.ResponseMessage;
                transactionResult.AuthorizationNumber = transactionContext.AuthorizationNumber;
                

            }
            catch (ProcessorAgentException ex)
            {
                // This result, with CodeResult 99 and the error text, is what the finally block
                // sends before the wrapped exception rises to ProcessCompletedMessages.
                transactionResult = new TransactionResult() { CodeResult = "99", ResponseMessage = ex.Message };
                throw new ProcessorAgentException("SocketHandler - ProcessValidMessage", ex, ExceTipoSeveridad.ErrorApp, Encoding.ASCII.GetString(trama));
            }
            finally
            {
                //Enviar respuesta al POS con el mensaje recibido
                transactionResult.ResponseCodeDescription=ConfigurationAgentSettings.Instance.ResponseCode.GetDescription(transactionResult.ResponseCode);
                // The reply goes out on every path, success or exception; SocketPoolManager drops
                // it if the connection is gone.
                SocketPoolManager.SendResponseToClient(transactionResult, _connectionId.ToString());
            }
            // Reached only on success, after the reply has been sent.
            log.LogInfo(System.Text.Encoding.ASCII.GetString(trama));
        }

        private void ProcessInvalidMessage(byte[] message)
        {
        }

        /// <summary>
        /// Rechecks a cut frame against its header: with an end character the header must equal the
        /// full length and the last byte must be 0x03; without one the length must be the header
        /// plus two. Failures are logged at info level and return false.
        /// </summary>
        private bool IsValidLenght(byte[] trama)
        {
            var lenHeader = (Convert.ToInt32(trama[0]) * 256) + Convert.ToInt32(trama[1]);
            if (_configurationSocketServer.ExistsCharacterEndMessage)
            {
                if (trama.Length != lenHeader )
                {
                    string msg = string.Format("-- error -- el tamaño del mensaje no coincide con el indicado en la cabecera, remote endpoint:{0} ip:{1} datos:{2}", this.SocketConnectionId, this._remoteEndPoint, Encoding.ASCII.GetString(trama));
                    this.log.LogInfo(msg);
                    return false;
                }

                if (trama[trama.Length - 1] != ASCII_SEPARADOR_FIN_MSG)
                {
                    string msg = string.Format("-- error -- el caracter de fin de mensaje no se encuentra en la posicion definida, remote endpoint:{0} ip:{1} datos:{2}", this.SocketConnectionId, this._remoteEndPoint, Encoding.ASCII.GetString(trama));
                    this.log.LogInfo(msg);
                    return false;
                }
            }
            else if (trama.Length != lenHeader + 2 )
            {
                string msg = string.Format("-- error -- el tamaño del mensaje no coincide con el indicado en la cabecera, remote endpoint:{0} ip:{1} datos:{2}", this.SocketConnectionId, this._remoteEndPoint, Encoding.ASCII.GetString(trama));
                this.log.LogInfo(msg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on a timer thread after the interval passes with no data; the timer is stopped
        /// first so it cannot fire again during the close.
        /// </summary>
        private void InactivityTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                this._inactivityTimer.Stop();
                this.log.LogInfo(string.Format("La conexion <{0}>, {1} se ha cerrado por inactividad.", this.SocketConnectionId, this._remoteEndPoint));
                CloseSocket();
            }
            catch (Exception ex)
            {
                this.log.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Drops the two header bytes and the final byte, so a 10-byte frame yields its 7 data
        /// bytes.
        /// </summary>
        private byte[] ClearValidMessage(byte[] messages)
        {
            byte[] temp = new byte[messages.Length - 2];
            Buffer.BlockCopy(messages, 2, temp, 0, (messages.Length-2));
            messages = new byte[temp.Length - 1];
            Buffer.BlockCopy(temp, 0, messages, 0, (temp.Length - 1));
            return messages;
        }

        #region Disposable
        /// <summary>
        /// The finalizer calls Dispose(false), which releases nothing; the socket and the timer are
        /// released only through Dispose().
        /// </summary>
        ~SocketHandler()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnecting also removes the handler from SocketPoolManager, and then the inactivity
        /// timer is disposed.
        /// </summary>
        protected virtual void Dispose(bool pDisposing)
        {
            if (pDisposing)
            {
                this.Disconnect();
                this._inactivityTimer.Dispose();
            }
        }

        #endregion
    }

}
