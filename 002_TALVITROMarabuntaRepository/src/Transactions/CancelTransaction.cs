/*
 * Sends a cancel command to the pinpad in the first step, and only when the shared transport is
 * open. The code the device returns is written into both the result and the context. The later two
 * steps do nothing and report success.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.PinPadLibrary.Commands;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.Marabunta.Repository.Transactions
{
    public class CancelTransaction : ITransaction
    {
        private readonly ConfigurationAgentSettings _Configuration;
        private readonly AbstractTransactionContext _Context;
        private readonly Transport _Transport;
        private readonly ILog _Log;

        public CancelTransaction(Transport pTransport, AbstractTransactionContext pContext, ConfigurationAgentSettings pConfiguration, ILog pLog)
        {
            _Configuration = pConfiguration;
            _Transport = pTransport;
            _Context = pContext;
            _Log = pLog;
        }

        public bool Precomands(TransactionResult pResponse)
        {
            // A closed port skips the command and leaves both response codes untouched, yet still
            // reports success.
            if (!_Transport.IsOpen()) return true;
            var wResult = new CancelTransactionCommand(_Transport).Execute(_Configuration, _Context);
            pResponse.ResponseCode = wResult.CodeResult;
            _Context.ResponseCode = wResult.CodeResult;
            // Returns true whatever code came back; the show-message and update transactions
            // instead require "00".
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
