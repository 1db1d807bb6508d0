/*
 * Event arguments that carry the TransactionContext of an expired transaction, read back through
 * TheTransactionContext; the context may be null, as ExpirationManager raises it that way.
 */
using System;
using TALVITRO.CommonLibrary.Context;

namespace TALVITRO.ProcessorAgent.ExpirationModel
{
    public class TransactionExpiredEventArgs : EventArgs
    {
        private TransactionContext _TransactionContext;

        public TransactionExpiredEventArgs(TransactionContext pTransactionContext)
        {
            this._TransactionContext = pTransactionContext;
        }

        public TransactionContext TheTransactionContext { get { return _TransactionContext; } }
    }
}
