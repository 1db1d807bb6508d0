/*
 * Contract for a client that takes a transaction context and the result from earlier commands and
 * returns a result; it is IDisposable, so whoever creates a client should dispose it.
 */
using TALVITRO.CommonLibrary.Context;
using System;

namespace TALVITRO.CommonLibrary.Client
{
    public interface ITransactionServiceClient : IDisposable
    {
        /// <summary>
        /// Procesa la transacción con el codificador y adquirente
        /// </summary>
        /// <param name="pTransactionContext">Transacción a procesar</param>
        /// <param name="pTransactionCommandResult">Resultado comando Trx</param>
        /// <returns>Resultado</returns>
        TransactionResult ProcessTransaction(AbstractTransactionContext pTransactionContext, TransactionResult pTransactionCommandResult);
    }
}
