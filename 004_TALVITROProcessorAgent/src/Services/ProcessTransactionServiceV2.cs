/*
 * Processes a transaction through a TransactionRepository: the repository builds an ITransaction
 * for the context, whose three stages run in order and fill one shared TransactionResult. Building
 * the service also points the static PinPadManager.MainTransport at the repository's transport.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.Marabunta.Repository;
using System;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.CommonLibrary.Entities;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.ProcessorAgent.PinPad;
using TALVITRO.ProcessorAgent.Client;
using TALVITRO.TransactionLibrary.Communication;
using TALVITRO.ProcessorAgent.Reversal;
using TALVITRO.Marabunta.Repository.Transactions;

namespace TALVITRO.ProcessorAgent.Services
{
    public class ProcessTransactionServiceV2:IProcessTransactionService
    {
        private ConfigurationAgentSettings _Configuration;
        private TransactionRepository _Repository;
        private ILog _Logger;



        public ProcessTransactionServiceV2(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            this._Repository = new TransactionRepository(pConfigurationAgentSettings, pLogger);
            PinPadManager.MainTransport = this._Repository.Transport;
            this._Configuration = pConfigurationAgentSettings;
            this._Logger = pLogger;
        }

        public TransactionResult Process(TransactionContext pTransactionContext)
        {
            Log(String.Format("Procesando: {0}...", pTransactionContext.ProcessingCode));

            ITransaction transaction = this._Repository.BuildTransaction(pTransactionContext);

	     TransactionResult result = new TransactionResult();



            // Each stage runs only if the one before returned true, so a failed pre-command skips
            // the host and a failed host call skips the post-commands; the result as filled so far
            // is returned either way.
            if(transaction.Precomands(result)) {                

                if (transaction.Transaction(result))
                {
                    transaction.Postcommands(result);
                    return result;
                }
                
                
            }

            return result;

        }

        /// <summary>
        /// Logging is skipped when no logger was given.
        /// </summary>
        private void Log(String message)
        {
            if (this._Logger != null)
            {
                this._Logger.LogInfo(message);
            }
        }
    }
}
