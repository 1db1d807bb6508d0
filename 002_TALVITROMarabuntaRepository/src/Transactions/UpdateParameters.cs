using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.PinPadLibrary.Commands;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.Marabunta.Repository.Transactions
{
    /// <summary>
    /// Runs ParametersUpdateCommand on the shared transport; the later steps just report success.
    /// </summary>
    public class UpdateParameters : ITransaction
    {
        /// <summary>
        /// All four fields are set once in the constructor; _Log is stored but this class never
        /// reads it.
        /// </summary>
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

        public bool Precomands(TransactionResult pResponse)
        {
            // Builds a new command on the transport shared with the other transactions and runs it
            // with the settings and context.
            var wResult = new ParametersUpdateCommand(_Transport).Execute(_Configuration, _Context);
            // The code is copied to the response and the context before the check below, so a
            // failure code such as "05" is still recorded in both.
            pResponse.ResponseCode = wResult.CodeResult;
            _Context.ResponseCode = wResult.CodeResult;
            // Success means exactly "00"; a null code returns false rather than throwing, thanks
            // to the null check coming first.
            return wResult.CodeResult != null && wResult.CodeResult.Equals("00");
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
