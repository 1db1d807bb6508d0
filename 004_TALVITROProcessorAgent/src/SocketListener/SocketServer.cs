/*
 * Accepts TCP clients with an asynchronous Begin/EndAccept loop on one listening socket. Each
 * accepted socket gets a SocketHandler with a new connection id and both transaction services. The
 * handler is registered in SocketPoolManager, then starts receiving. The two service instances are
 * created once per server and shared by every connection. Listen must run before Disconnect.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.ProcessorAgent.Services;
using TALVITRO.ProcessorAgent.SocketListener.net;
using TALVITRO.ProcessorAgent.SocketListener.socket;
using System;
using System.Net;
using System.Net.Sockets;

namespace TALVITRO.ProcessorAgent.SocketListener
{
    public class SocketServer : ISocketServer
    {
        private Socket _listeningSocket;
        private ConfigurationSocketListener _configurationSocketServer;

        /// <summary>
        /// Static, so every SocketServer instance logs through the logger passed to the most
        /// recently constructed one.
        /// </summary>
        private static ILog log;
        public SocketServer(ILog pLog)
        {
            log = pLog;
        }
        /// <summary>
        /// Field initializers run before the constructor body and use the
        /// ConfigurationAgentSettings singleton and a new Logger, not the logger passed to the
        /// constructor.
        /// </summary>
        private IProcessTransactionService _ProcessTransactionV2 = new ProcessTransactionServiceV2(ConfigurationAgentSettings.Instance, new Logger());
        private IProcessTransactionService _ProcessTransactionV1 = new ProcessTransactionService(ConfigurationAgentSettings.Instance, new Logger());
        public void Listen(string ipAddress, int tcpPort)
        {
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), tcpPort);
            _listeningSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _listeningSocket.Bind(endpoint);
            // Up to 1000 connections can wait in the operating system queue before being accepted.
            _listeningSocket.Listen(1000);
            // Taken from the singleton, not from the address and port arguments, and handed to
            // every handler.
            _configurationSocketServer = ConfigurationAgentSettings.Instance.config.ConfigurationSocketListener;
            // Only one accept is pending at a time; OnSocketConnected arms the next one.
            _listeningSocket.BeginAccept(new AsyncCallback(OnSocketConnected), _listeningSocket);
        }

        private void OnSocketConnected(IAsyncResult ar)
        {
            try
            {
                // AsyncState is the listening socket passed as state to BeginAccept.
                Socket baseSocket = (Socket)ar.AsyncState;
                // Once the listener is closed, EndAccept throws and the catch logs it; BeginAccept
                // is not called again, so the accept loop ends there.
                Socket termSocket = baseSocket.EndAccept(ar);
                // The next accept starts before this connection is set up, so a failure setting
                // it up does not stop the server from accepting clients.
                baseSocket.BeginAccept(new AsyncCallback(OnSocketConnected), baseSocket);

                SocketHandler socketHandler = new SocketHandler(termSocket, ConnectionIdFactory.CreateNew(), _configurationSocketServer, log);
                // Both services go into each handler's list in this order, V1 then V2, as the same
                // shared instances.
                socketHandler.ProcessTransaction.Add(_ProcessTransactionV1);
                socketHandler.ProcessTransaction.Add(_ProcessTransactionV2);

                SocketPoolManager.RegisterSocketHandler(socketHandler);
                socketHandler.BeginReceive();

                log.LogWarning(
                    $"Socket Cliente {socketHandler.SocketConnectionId} conectado para recibir transacciones. " +
                    $"Total de sockets registrados: {socketHandler.SocketConnectionId}. " +
                    $"Socket cliente conectado desde {termSocket.RemoteEndPoint}.");
            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
            }
        }

        public void Disconnect()
        {
            try
            {

                if (_listeningSocket.Connected)
                {
                    _listeningSocket.Shutdown(SocketShutdown.Both);
                }
                return;

            }
            catch (Exception ex)
            {
                log.LogError(ex.ToString());
            }

            finally
            {
                // Runs on every path, including the early return, so the listener is always
                // closed.
                _listeningSocket.Close();
            }

        }
    }
}
