/*
 * Periodic batch that retries the pending reversals held in ReversalPoolManager. Each run walks
 * the pool, resends sale and reversal transactions to the host as reversals through
 * ClientServiceFactory, and drops an entry once the host answers with the authorized or
 * invalid-frame code; entries of any other type are dropped unsent. Timing comes from
 * BatchHandler, given a span from 00:00:00 to 23:59:59 and the caller's interval.
 */
using System;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Entities;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.ProcessorAgent.Client;
using TALVITRO.ProcessorAgent.PinPad;
using TALVITRO.ProcessorAgent.BatchModel;


namespace TALVITRO.ProcessorAgent.Reversal
{
    public class BatchManagerReversals:BatchHandler
    {
        private readonly ConfigurationAgentSettings _ConfigurationAgentSettings;        
        private ClientServiceFactory _ClientServiceFactory;

        public BatchManagerReversals(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger,int interval) : base(pLogger, new TimeSpan(0, 0, 0), new TimeSpan(23, 59, 59), interval, true)
        {
            this._ConfigurationAgentSettings = pConfigurationAgentSettings;            
            this._ClientServiceFactory = new ClientServiceFactory(this._ConfigurationAgentSettings, pLogger);
        }


        /// <summary>
        /// Removing an entry changes the dictionary being enumerated, so each removal is followed
        /// by break; at most one reversal leaves the pool per run, and the rest wait for later
        /// runs.
        /// </summary>
        protected override void ExecuteBatch()
        {
            try
            {
                foreach (var item in ReversalPoolManager.GetReversals())
                {
                    var reversal = item.Value;
                    if (reversal.transactionContext.TransactionID == AbstractTransactionContext.TransactionType.ADQ_SALE ||
                        reversal.transactionContext.TransactionID == AbstractTransactionContext.TransactionType.ADQ_REVERSAL)
                    {
                        // The context is rewritten in place, so a sale kept after a host time-out
                        // is sent now as a reversal and stays one on later retries.
                        reversal.transactionContext.TransactionID = AbstractTransactionContext.TransactionType.ADQ_REVERSAL;
                        var transactionResult = _ClientServiceFactory.Get(reversal.transactionContext).ProcessTransaction(reversal.transactionContext, reversal.transactionResult);

                        // An enum's hash code is its underlying value, here padded to two digits:
                        // a value of 5 would be compared as "05". Any other answer leaves the
                        // entry in the pool for the next run.
                        if (transactionResult.ResponseCode==ResponseCodesEnum.Autorizado.GetHashCode().ToString().PadLeft(2, '0') ||
                            transactionResult.ResponseCode == ResponseCodesEnum.TramaNoValida.GetHashCode().ToString().PadLeft(2, '0'))
                        {
                            ReversalPoolManager.UnRegisterReversalHandler(reversal);
                            break;
                        }
                    }
                    else
                    {
                        ReversalPoolManager.UnRegisterReversalHandler(reversal);
                        break;
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected override string BatchName()
        {
            return "Batch Reversal";
        }
    }
}
