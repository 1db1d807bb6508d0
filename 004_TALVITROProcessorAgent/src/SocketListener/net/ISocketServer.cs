/*
 * Contract for a server that listens on an IP address and TCP port, and can disconnect.
 */
using TALVITRO.CommonLibrary.Context;

namespace TALVITRO.ProcessorAgent.SocketListener.net
{
    internal interface ISocketServer
    {
        void Listen(string ipAddress, int tcpPort);
        void Disconnect();
    }
}
