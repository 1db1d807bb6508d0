/*
 * Sends ISO 8583 messages over one TCP connection and reads back the reply, with a two-byte
 * big-endian length before each message in both directions. Connect must succeed first, because it
 * creates the socket that SendAndReceive and Disconnect share. The two public exchange methods
 * turn a message into bytes and, for the acquirer, can cipher them. They then hand the bytes to
 * SendAndReceive, which writes the frame and reads exactly as many reply bytes as the host
 * announces.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Helpers;
using Trx.Messaging.Iso8583;

namespace TALVITRO.TransactionLibrary.Communication
{
    /// <summary>
    /// One TCP connection to a host; each ISO 8583 message goes with two length bytes
    /// (big-endian) before it, and so does the reply.
    /// </summary>
    public class SocketClient
    {
        private readonly string _Ip;
        private readonly int _Port;
        private readonly ILog _Logger;
        /// <summary>
        /// Null until Connect runs and again after Disconnect; SendAndReceive uses it without a
        /// check, so a successful Connect must come first.
        /// </summary>
        private Socket _Socket;

        public SocketClient(string pIp, int pPort, ILog pLogger)
        {
            _Ip = pIp;
            _Port = pPort;
            _Logger = pLogger;
        }

        /// <summary>
        /// False when the host cannot be reached within pTimeout milliseconds.
        /// </summary>
        public bool Connect(int pTimeout)
        {
            try
            {
                _Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Waiting on the handle for pTimeout milliseconds bounds the connect time;
                // EndConnect afterwards raises any error from the attempt itself.
                IAsyncResult connecting = _Socket.BeginConnect(IPAddress.Parse(_Ip), _Port, null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(pTimeout))
                    throw new TimeoutException("Tiempo de conexión agotado");
                _Socket.EndConnect(connecting);
                Log(String.Format("Conectado a {0}:{1}", _Ip, _Port));
                return true;
            }
            catch (Exception ex)
            {
                if (_Logger != null)
                    _Logger.LogError(String.Format("No se pudo conectar a {0}:{1}: {2}", _Ip, _Port, ex.Message));
                // Any failure, timeout included, closes the half-made socket, so the object is
                // left as it was before Connect.
                Disconnect();
                return false;
            }
        }

        public Iso8583Message SendAndReceiveTALVITRO(Iso8583Message pMessage, int pSendTimeout, int pReceiveTimeout)
        {
            return Iso8583Message.Parse(SendAndReceive(pMessage.GetBytes(), pSendTimeout, pReceiveTimeout));
        }

        /// <summary>
        /// With pIsEncrypt the message and its reply are ciphered with 3DES CBC under the initial
        /// PIN encryption key.
        /// </summary>
        public Iso8583Message SendAndReceiveADQ(Iso8583Message pMessage, int pSendTimeout, int pReceiveTimeout, bool pIsEncrypt)
        {
            byte[] message = pMessage.GetBytes();
            if (pIsEncrypt)
                message = Crypto.EncryptTDES_CBC(message, ConfigurationAgentSettings.Instance.InitialPINEncryptionKey);
            byte[] reply = SendAndReceive(message, pSendTimeout, pReceiveTimeout);
            if (pIsEncrypt)
                reply = Crypto.DecryptTDES_CBC(reply, ConfigurationAgentSettings.Instance.InitialPINEncryptionKey);
            return Iso8583Message.Parse(reply);
        }

        public void Disconnect()
        {
            if (_Socket == null)
                return;
            try
            {
                // Shutdown can throw on a socket the peer already dropped; that is ignored so that
                // Close and the reset to null still run, and a second Disconnect returns at once.
                if (_Socket.Connected)
                    _Socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            _Socket.Close();
            _Socket = null;
        }

        private byte[] SendAndReceive(byte[] pMessage, int pSendTimeout, int pReceiveTimeout)
        {
            _Socket.SendTimeout = pSendTimeout;
            _Socket.ReceiveTimeout = pReceiveTimeout;
            var frame = new byte[pMessage.Length + 2];
            // Big-endian length: a 300-byte message gives 0x01 then 0x2C.
            frame[0] = (byte)(pMessage.Length / 256);
            frame[1] = (byte)(pMessage.Length % 256);
            Buffer.BlockCopy(pMessage, 0, frame, 2, pMessage.Length);
            _Socket.Send(frame);
            Log(String.Format("Enviado a {0}:{1}, {2} bytes", _Ip, _Port, frame.Length));

            // Socket.Receive may return fewer bytes than asked, so both the header and the body go
            // through Receive, which loops until it has them all. A read that waits past
            // ReceiveTimeout raises a SocketException.
            byte[] header = Receive(2);
            byte[] reply = Receive(header[0] * 256 + header[1]);
            // Counts the two length bytes, as the sent size logged above does.
            Log(String.Format("Recibido de {0}:{1}, {2} bytes", _Ip, _Port, reply.Length + 2));
            return reply;
        }

        private byte[] Receive(int pCount)
        {
            var buffer = new byte[pCount];
            int read = 0;
            while (read < pCount)
            {
                int received = _Socket.Receive(buffer, read, pCount - read, SocketFlags.None);
                // Zero bytes means the peer closed the connection; without this check the loop
                // would never end.
                if (received == 0)
                    throw new IOException("El host cerró la conexión");
                read += received;
            }
            return buffer;
        }

        private void Log(string pMessage)
        {
            if (_Logger != null)
                _Logger.LogInfo(pMessage);
        }
    }
}
