/*
 * An ITransaction that does nothing. Its constructor ignores all four arguments, and each step
 * returns true without touching the result object or any response code.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.Marabunta.Repository.Transactions
{
    public class TransactionDummy : ITransaction
    {
        public TransactionDummy(Transport pTransport, AbstractTransactionContext pContext, ConfigurationAgentSettings pConfiguration, ILog pLog)
        {
        }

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
