/*
 * Shows a message on the pinpad through the shared transport. All of the work happens in the first
 * step, and the other two steps always succeed. The device's result code is copied into both the
 * caller's result and the context.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.PinPadLibrary.Commands;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.Marabunta.Repository.Transactions
{
    public class ShowMessage : ITransaction
    {
        private readonly ConfigurationAgentSettings _Configuration;
        private readonly AbstractTransactionContext _Context;
        private readonly Transport _Transport;
        private readonly ILog _Log;

        public ShowMessage(Transport pTransport, AbstractTransactionContext pContext, ConfigurationAgentSettings pConfiguration, ILog pLog)
        {
            _Configuration = pConfiguration;
            _Transport = pTransport;
            _Context = pContext;
            _Log = pLog;
        }

        public bool Precomands(TransactionResult pResponse)
        {
            var wResult = new ShowMessageCommand(_Transport).Execute(_Configuration, _Context);
            // Both copies are written before the success check, so a failing code is still visible
            // to the caller afterward.
            pResponse.ResponseCode = wResult.CodeResult;
            _Context.ResponseCode = wResult.CodeResult;
            // Only the exact string "00" counts as success; null, "05" or any other code returns
            // false.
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
