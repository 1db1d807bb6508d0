using System;

namespace TALVITRO.TransactionLibrary.Communication
{
    /// <summary>
    /// A message was sent or awaited and the host did not complete the exchange.
    /// </summary>
    public class SocketTimeoutException : Exception
    {
        public SocketTimeoutException(string pMessage)
            : base(pMessage)
        {
        }
    }
}
