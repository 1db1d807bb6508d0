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
        /// Chooses the bank client from the transaction type; each call builds a new client sharing
        /// the same settings and logger.
        /// </summary>
        public ITransactionServiceClient Get(TransactionContext pTransactionContext)
        {
            ITransactionServiceClient clientService;
            switch (pTransactionContext.TransactionID)
            {
                case AbstractTransactionContext.TransactionType.Sale:
                    clientService = new TransactionServiceBankSaleClient(_ConfigurationAgentSettings, _Logger);
                    break;

                case AbstractTransactionContext.TransactionType.Cancellation:
                    clientService = new TransactionServiceBankCancellationClient(_ConfigurationAgentSettings, _Logger);
                    break;

                case AbstractTransactionContext.TransactionType.Reverse:
                    clientService = new TransactionServiceBankReverseClient(_ConfigurationAgentSettings, _Logger);
                    break;

                case AbstractTransactionContext.TransactionType.Repayment:
                    clientService = new TransactionServiceBankRepaymentClient(_ConfigurationAgentSettings, _Logger);
                    break;

                case AbstractTransactionContext.TransactionType.TestConnection:
                    clientService = new TransactionServiceBankTestConnectionClient(_ConfigurationAgentSettings, _Logger);
                    break;    

                // Card-range lookups currently get the same client as the connection test.
                case AbstractTransactionContext.TransactionType.TransactionCardBin:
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
