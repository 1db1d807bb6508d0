/*
 * Collects ExpirationHandler timeouts and re-raises each one as MessageExpiredEvent, so listeners
 * subscribe to this one manager rather than to every handler. A dictionary of handlers keyed by
 * string and a retry interval in seconds, taken at construction, are declared alongside.
 */
using System;
using System.Collections.Generic;
using TALVITRO.CommonLibrary.Context;


namespace TALVITRO.ProcessorAgent.ExpirationModel
{
    public partial class ExpirationManager
    {
        public event MessageExpiredEventHandler MessageExpiredEvent;

        private int _timeOutReversalRetryIntervalSeconds;
        private Dictionary<string, ExpirationHandler> _items;
        public ExpirationManager(int pTimeOutReversalRetryIntervalSeconds)
        {
            
        }
        private void LoadConfigurationSettings()
        {
            
        }

        public void RemoveHandlerForMessage(ExpirationHandler h)
        {

            
        }

        public void AddHandlerForMessage(TransactionContext pTransactionContext)
        {


           
        }

        private void AddHandler(ExpirationHandler handler)
        {
            
        }

        /// <summary>
        /// Every handler's timeout funnels here; the sender is not passed on, so a listener cannot
        /// tell which handler fired.
        /// </summary>
        private void h_TimeoutEvent(object sender, EventArgs e)
        {
            OnMessageExpired();
        }

        /// <summary>
        /// The handlers carry no transaction, so the event's arguments name none.
        /// </summary>
        private void OnMessageExpired()
        {
            if (this.MessageExpiredEvent != null)
                this.MessageExpiredEvent(this, new TransactionExpiredEventArgs(null));
        }
    }
}
