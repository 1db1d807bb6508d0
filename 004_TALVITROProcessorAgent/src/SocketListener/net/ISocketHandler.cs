/*
 * Exposes a socket connection's numeric id and its underlying socket.
 */
using System.Net.Sockets;

namespace TALVITRO.ProcessorAgent.SocketListener.net
{
    internal interface ISocketHandler
    {
        int SocketConnectionId { get; }

        Socket Socket { get; }
    }
}
