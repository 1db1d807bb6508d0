/*
 * Process-wide pool of reversals still owed to the host, at most one per connection, keyed by the
 * connection id parsed as an int. ProcessTransactionService adds entries after a host time-out or
 * a failed finish and refuses new sales while any is pending; BatchManagerReversals removes them
 * once the host accepts. The single instance is built on first use and reads
 * ConfigurationAgentSettings.Instance then, so those settings must be loaded first.
 */
using System.Collections.Generic;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;

namespace TALVITRO.ProcessorAgent.Reversal
{
    internal class ReversalPoolManager
    {
        private Dictionary<int, infoReversal> _items;        
        private static ConfigurationSocketListener _configurationSocketServer;
        private static ILog log;

        private static ReversalPoolManager _instance = new ReversalPoolManager();

        private ReversalPoolManager()
        {
            this._items = new Dictionary<int, infoReversal>();
            _configurationSocketServer = ConfigurationAgentSettings.Instance.config.ConfigurationSocketListener;
        }

        
        public static void RegisterReversalHandler(infoReversal h)
        {
            // Entries without a context or without a connection id are ignored; a non-numeric id
            // makes int.Parse throw.
            if (h.transactionContext != null && !string.IsNullOrEmpty(h.transactionContext.ConnectionId))
            {
                // A reversal already pending on the connection is kept.
                int connectionId = int.Parse(h.transactionContext.ConnectionId);
                if (!_instance._items.ContainsKey(connectionId))
                    _instance._items.Add(connectionId, h);
            }
        }

        public static void UnRegisterReversalHandler(infoReversal h)
        {
            _instance._items.Remove(int.Parse(h.transactionContext.ConnectionId));
        }

        public static bool IsEmpty()
        {
            return _instance._items.Count == 0;
        }
        /// <summary>
        /// Returns the live dictionary, not a copy, so a removal through UnRegisterReversalHandler
        /// during a caller's enumeration makes that enumeration throw on its next step.
        /// </summary>
        public static Dictionary<int,infoReversal>  GetReversals()
        {
            return _instance._items;
        }
    }

    public class infoReversal
    {
        public TransactionContext transactionContext { set; get; }
        public TransactionResult transactionResult { set; get; }
        public infoReversal() { }
    }
}
