/*
 * Handles one transaction end to end: pin-pad commands before the host, the host call chosen by
 * ClientServiceFactory, then pin-pad commands built from the host's answer. A sale is refused
 * while any reversal is pending, and a host time-out, or a pin-pad finish failure after an
 * approval, registers a reversal in ReversalPoolManager for BatchManagerReversals to resend. The
 * outcome is copied onto the TransactionContext's response fields, which SocketHandler reads back
 * into the reply sent to the till.
 */
using TALVITRO.CommonLibrary.Configuration;
using System;
using System.Collections.Generic;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.CommonLibrary.Entities;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.ProcessorAgent.PinPad;
using TALVITRO.ProcessorAgent.Client;
using TALVITRO.TransactionLibrary.Communication;
using TALVITRO.ProcessorAgent.Reversal;

namespace TALVITRO.ProcessorAgent.Services
{
    public class ProcessTransactionService :IProcessTransactionService
    {
        private readonly ConfigurationAgentSettings _ConfigurationAgentSettings;
        private readonly ILog _Logger;
        private PinPadManager _PinPadManager;
        private ClientServiceFactory _ClientServiceFactory;
        public ProcessTransactionService(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            this._ConfigurationAgentSettings = pConfigurationAgentSettings;
            this._Logger = pLogger;
            this.Inicializar();
        }

        /// <summary>
        /// The PinPadManager constructor configures the Transport port, so this happens once per
        /// service instance.
        /// </summary>
        private void Inicializar()
        {
            this._PinPadManager = new PinPadManager(this._ConfigurationAgentSettings, this._Logger);
        }

        /// <summary>
        /// Every path returns a result, but it is null when the post-host command list is empty;
        /// SocketHandler replaces a null with an empty result.
        /// </summary>
        public TransactionResult Process(TransactionContext pTransactionContext)
        {
            TransactionResult result;
            TransactionResult transactionResultCommands = null;
            if (this._Logger != null)
            {
                this._Logger.LogInfo(string.Format("Procesando TRX:{0}", pTransactionContext.ProcessingCode));
            }
            try
            {
                
                // Any pending reversal, on any connection, blocks new sales with response code
                // 109; other transaction types go on.
                if (pTransactionContext.TransactionID == AbstractTransactionContext.TransactionType.ADQ_SALE && !ReversalPoolManager.IsEmpty())
                {
                    if (this._Logger != null)
                    {
                        this._Logger.LogInfo(string.Format("Transacción terminada,:{0} Existe un reverso por procesar", pTransactionContext.ProcessingCode));
                    }
                    pTransactionContext.ResponseCode = "109";
                    return new TransactionResult() { ResponseCode= "109"};
                    
                }
                // These commands come from the context before any host answer exists; only the
                // last command's result is checked, and a CodeResult other than "00" ends the
                // transaction with that code. A null result, from an empty list, passes on to the
                // host.
                transactionResultCommands = this._PinPadManager.ProcessCommands(pTransactionContext.GetCommands(), pTransactionContext);
                if (transactionResultCommands != null && !transactionResultCommands.CodeResult.Equals("00"))
                {
                    if (this._Logger != null)
                    {
                        this._Logger.LogInfo(string.Format("Transacción terminada :{0}. Comando con codigo de respues {1}", pTransactionContext.ProcessingCode, transactionResultCommands.CodeResult));
                    }
                    pTransactionContext.ResponseCode = transactionResultCommands.CodeResult;
                    return transactionResultCommands;
                }
                ClientServiceFactory clientServiceFactory = new ClientServiceFactory(this._ConfigurationAgentSettings, this._Logger);
                // The last pin-pad result, possibly null, is passed to the host client together
                // with the context.
                result = clientServiceFactory.Get(pTransactionContext).ProcessTransaction(pTransactionContext, transactionResultCommands);
                pTransactionContext.AuthorizationNumber = result.AuthorizationNumber;
                pTransactionContext.ResponseCode = result.ResponseCode;
                pTransactionContext.ResponseMessage = result.ResponseMessage;
                pTransactionContext.Ticket = result.Ticket;
            }
            catch (SocketTimeoutException)
            {
                // A time-out leaves the host's answer unknown, so the transaction is queued for
                // reversal with the pin-pad result; since the pool keeps one entry per connection,
                // an entry already pending there is kept instead.
                ReversalPoolManager.RegisterReversalHandler(new infoReversal() { transactionContext = pTransactionContext, transactionResult = transactionResultCommands });

                TransactionResult errorSocket = new TransactionResult();
                // The response code is whatever the context already holds, since the host set
                // none.
                errorSocket.ResponseCode = pTransactionContext.ResponseCode;
                errorSocket.Ticket = new Dictionary<string, string>();
                if (this._Logger != null)
                {
                    this._Logger.LogInfo(string.Format("Transacción terminada :{0}. Socket Host Time Out", pTransactionContext.ProcessingCode));
                }

                // The agent and affiliation entries go into the context's ticket, not into
                // errorSocket's empty one; SocketHandler copies the context's ticket over the
                // result's before replying.
                if (pTransactionContext.Ticket != null)
                {
                    pTransactionContext.Ticket.Add("No. Agente", this._ConfigurationAgentSettings.NoAgente);
                    pTransactionContext.Ticket.Add("No. Afiliación", this._ConfigurationAgentSettings.NoAfiliacion);
                }
                return errorSocket;
            }
            try
            {
                // The post-host commands are built from the host result; if they throw
                // FinishTransactionException, result still holds the host's answer, which the
                // catch below inspects.
                result = this._PinPadManager.ProcessCommands(pTransactionContext.GetCommands(result), pTransactionContext);

            }
            catch (PinPadLibrary.Exceptions.FinishTransactionException)
            {
                // Only an approved host answer needs undoing: it is queued for reversal and
                // replaced by response code 110, keeping the encryption block. A declined answer
                // is returned as the host gave it.
                if (result.ResponseCode.Equals("00"))
                {
                    ReversalPoolManager.RegisterReversalHandler(new infoReversal() { transactionContext = pTransactionContext, transactionResult = transactionResultCommands });
                    result = new TransactionResult() { ResponseCode = "110", EncryptionBlock = result.EncryptionBlock };
                }

                pTransactionContext.AuthorizationNumber = result.AuthorizationNumber;
                pTransactionContext.ResponseCode = result.ResponseCode;
                pTransactionContext.ResponseMessage = result.ResponseMessage;
                pTransactionContext.Ticket = result.Ticket;

                if (this._Logger != null)
                {
                    this._Logger.LogInfo(string.Format("Transacción terminada :{0}. Finish Transaction Exception", pTransactionContext.ProcessingCode));
                }
                return result;
            }

            if (this._Logger != null)
            {
                this._Logger.LogInfo(string.Format("Transacción terminada :{0}", pTransactionContext.ProcessingCode));
            }
            return result;
        }
    }
}
