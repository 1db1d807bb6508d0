/*
 * Wraps one socket client built from the given settings and logger, hands it each transaction
 * context and returns the Result the client stored on that same context. Any exception from the
 * exchange, such as a failed connect, a receive timeout or an invalid frame, becomes a result with
 * ResponseCode "112".
 */
using System;
using TALVITRO.TransactionAPI.Context;
using TALVITRO.TransactionAPI.Helpers;

namespace TALVITRO.TransactionAPI
{
    /// <summary>
    /// Esta clase es responsable de procesar las transacciones que llegan desde la API
    /// </summary>
    public class Processor : IDisposable
    {
        private readonly ConfigurationApiSettings _ConfigurationApiSettings;
        private TransactionServiceSocketClient _TransactionServiceSocketClient;
        public ILog _Logger;

        public Processor(ConfigurationApiSettings pConfigurationApiSettings, ILog logger)
        {
            _ConfigurationApiSettings = pConfigurationApiSettings;
            _Logger = logger;
            Inicializer();
        }

        private void Inicializer()
        {
            _TransactionServiceSocketClient = new TransactionServiceSocketClient(_ConfigurationApiSettings, _Logger);
        }

        /// <summary>
        /// The returned Result can be null when the peer closes the connection before a complete
        /// reply frame arrives.
        /// </summary>
        public TransactionResult ProcessTransaction(TransactionContext pTransactionContext)
        {
            try
            {
                _TransactionServiceSocketClient.ProcessTransaction(pTransactionContext);
                return _TransactionServiceSocketClient._TransactionContext.Result;
            }
            catch (Exception)
            {
                // Parsing "112" fails inside TransactionResult and leaves the object empty, so the
                // description and code are assigned afterwards.
                _TransactionServiceSocketClient._TransactionContext.Result = new TransactionResult("112");
                _TransactionServiceSocketClient._TransactionContext.Result.ResponseCodeDescription = "ProcessorAgent no Responde";
                _TransactionServiceSocketClient._TransactionContext.Result.ResponseCode = "112";
                return _TransactionServiceSocketClient._TransactionContext.Result;
            }
        }


        public void Dispose()
        {
        }
    }
}
