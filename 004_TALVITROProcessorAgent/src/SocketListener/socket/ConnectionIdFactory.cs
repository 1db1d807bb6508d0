/*
 * Hands out process-wide connection ids 1, 2, 3 and so on through an atomic increment, so
 * concurrent accept callbacks never receive the same value.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.CustomException;
using TALVITRO.CommonLibrary.Helpers;
using System.Net.Sockets;
using System.Threading;
using TALVITRO.ProcessorAgent.Services;

namespace TALVITRO.ProcessorAgent.SocketListener.socket
{
    internal static class ConnectionIdFactory
    {
        private static int _nextId = 0;

        public static int CreateNew()
        {
            return Interlocked.Increment(ref _nextId);
        }
    }
}
