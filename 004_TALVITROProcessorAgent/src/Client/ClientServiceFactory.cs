/*
 * Chooses the service client for a transaction from its TransactionID and builds it with the
 * settings and logger given to the factory. The five bank operations (sale, cancellation,
 * reversal, repayment and connection test) each get a matching bank client. A transport key
 * request reuses the connection-test client, and every other type falls back to the TALVITRO
 * client.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.TransactionLibrary.Transactions;
using TALVITRO.CommonLibrary.Client;

namespace TALVITRO.ProcessorAgent.Client
{
    public class ClientServiceFactory
    {
        private ConfigurationAgentSettings _ConfigurationAgentSettings;
        private ILog _Logger;

        public ClientServiceFactory(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            _ConfigurationAgentSettings = pConfigurationAgentSettings;
            _Logger = pLogger;
        }

        /// <summary>
        /// Builds a fresh client on every call and caches none, so callers own the instance they
        /// get back. For example, an ADQ_REVERSAL context returns a new
        /// TransactionServiceBankReverseClient.
        /// </summary>
        public ITransactionServiceClient Get(TransactionContext pTransactionContext)
        {
            ITransactionServiceClient clientService;
            switch (pTransactionContext.TransactionID)
            {
                case AbstractTransactionContext.TransactionType.ADQ_SALE:
                    clientService = new TransactionServiceBankSaleClient(_ConfigurationAgentSettings, _Logger);
                    break;

                case AbstractTransactionContext.TransactionType.ADQ_CANCELLATION:
                    clientService = new TransactionServiceBankCancellationClient(_ConfigurationAgentSettings, _Logger);
                    break;

                case AbstractTransactionContext.TransactionType.ADQ_REVERSAL:
                    clientService = new TransactionServiceBankReverseClient(_ConfigurationAgentSettings, _Logger);
                    break;

                case AbstractTransactionContext.TransactionType.ADQ_REPAYMENT:
                    clientService = new TransactionServiceBankRepaymentClient(_ConfigurationAgentSettings, _Logger);
                    break;

                case AbstractTransactionContext.TransactionType.ADQ_TEST_CONNECTION:
                    clientService = new TransactionServiceBankTestConnectionClient(_ConfigurationAgentSettings, _Logger);
                    break;    

                // The transport key exchange is an 0800 like the connection test.
                case AbstractTransactionContext.TransactionType.GET_TRANSPORT_KEY:
                    clientService = new TransactionServiceBankTestConnectionClient(_ConfigurationAgentSettings, _Logger);
                    break;

                // Any type without its own case goes to the TALVITRO client rather than raising an
                // error.
                default:
                    clientService = new TransactionServiceTALVITROClient(_ConfigurationAgentSettings, _Logger);
                    break;
            }
            return clientService;
        }
    }
}
