/*
 * Precomands, Transaction and Postcommands are the three steps every transaction implements, each
 * returning success as a bool.
 */
using TALVITRO.CommonLibrary.Context;

namespace TALVITRO.Marabunta.Repository.Transactions
{
    public interface ITransaction
    {
        bool Precomands(TransactionResult pResponse);
        bool Transaction(TransactionResult pResponse);
        bool Postcommands(TransactionResult pResponse);
    }
}
