using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.Marabunta.Repository.Transactions
{
    /// <summary>
    /// Holds the shared transport, context, settings and log, but no step uses them; every step
    /// just reports success.
    /// </summary>
    public class UpdateParameters : ITransaction
    {
        private readonly ConfigurationAgentSettings _Configuration;
        private readonly AbstractTransactionContext _Context;
        private readonly Transport _Transport;
        private readonly ILog _Log;

        public UpdateParameters(Transport pTransport, AbstractTransactionContext pContext, ConfigurationAgentSettings pConfiguration, ILog pLog)
        {
            _Configuration = pConfiguration;
            _Transport = pTransport;
            _Context = pContext;
            _Log = pLog;
        }

        /// <summary>
        /// Sends nothing to the terminal and leaves the response code unset.
        /// </summary>
        public bool Precomands(TransactionResult pResponse)
        {
            return true;
        }

        public bool Transaction(TransactionResult pResponse)
        {
            return true;
        }

        public bool Postcommands(TransactionResult pResponse)
        {
            return true;
        }
    }
}
