/*
 * Declares delegate signatures for transaction-expiry notifications and for timeout events.
 */
using System;

namespace TALVITRO.ProcessorAgent.ExpirationModel
{
    public delegate void MessageExpiredEventHandler(object sender, TransactionExpiredEventArgs e);

    public delegate void TimeoutEventHandler(object sender, EventArgs e);
}
