/*
 * Delegate type for callbacks that receive a completed message as raw bytes.
 */
namespace TALVITRO.ProcessorAgent.SocketListener.socket
{
    internal delegate void ProcessCompletedMessageDelegate(byte[] _messages);
}
