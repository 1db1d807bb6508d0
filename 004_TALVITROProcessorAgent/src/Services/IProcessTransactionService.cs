/*
 * Contract for a service that processes one transaction context and returns its result.
 */
using TALVITRO.CommonLibrary.Context;

namespace TALVITRO.ProcessorAgent.Services
{
    public interface IProcessTransactionService
    {
        TALVITRO.CommonLibrary.Context.TransactionResult Process(TransactionContext pTransactionContext);
    }
}
