/*
 * Builds an ISO 8583 reversal request (message type 400) for an earlier acquirer sale, sends it
 * over a socket and maps the reply onto a new TransactionResult. The timestamp and retrieval
 * reference come from ReversalDateTime and ReversalRRN on the context. The sale client in this
 * document stores both of these after a reply and before it rethrows a send failure, so the
 * reversal repeats the sale's values. A missing agent or affiliation setting ends the call with
 * 107 or 113 before any connection is made. A failed connect returns 105, and a failed exchange
 * sets 109 on the context and throws SocketTimeoutException.
 */
using TALVITRO.CommonLibrary.Client;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.TransactionLibrary.Communication;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TALVITRO.TransactionLibrary.Transactions
{
    /// <summary>
    /// Holds only the settings and the logger; each ProcessTransaction call builds its own message,
    /// result and socket.
    /// </summary>
    public class TransactionServiceBankReverseClient : ITransactionServiceClient
    {
        private ConfigurationAgentSettings _ConfigurationAgentSettings;
        /// <summary>
        /// May be null; each use in this class checks it first.
        /// </summary>
        private ILog _Logger;

        public TransactionServiceBankReverseClient(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            _ConfigurationAgentSettings = pConfigurationAgentSettings;
            _Logger = pLogger;


        }

        public TransactionResult ProcessTransaction(AbstractTransactionContext pTransactionContext, TransactionResult pTransactionCommandResult)
        {
            Trx.Messaging.Iso8583.Iso8583Message transactionBankMessageReq = new Trx.Messaging.Iso8583.Iso8583Message(400);
            TransactionResult transactionBankResult = new TransactionResult();
            // The command result's ticket is copied into a new dictionary, so the entries added
            // below reach only the returned result and not the caller's ticket.
            if (pTransactionCommandResult.Ticket != null)
            {
                transactionBankResult.Ticket = new Dictionary<string, string>(pTransactionCommandResult.Ticket);
            }
            else
            {
                transactionBankResult.Ticket = new Dictionary<string, string>();
            }
            transactionBankResult.Tags = new Dictionary<string, string>();

            Trx.Messaging.Iso8583.Iso8583Message transactionBankMessageRes = new Trx.Messaging.Iso8583.Iso8583Message();

            // Using the stored sale time instead of the clock keeps fields 7, 12 and 13 equal to
            // those of the sale. For example, a sale at 14:25:30 on 15 March gives 0315142530,
            // 142530 and 0315.
            DateTime localDate = pTransactionContext.ReversalDateTime;

            transactionBankMessageReq.Fields.Add(3, pTransactionContext.ProcessingCode);
            transactionBankMessageReq.Fields.Add(4, pTransactionContext.Amount);
            transactionBankMessageReq.Fields.Add(7, localDate.ToString("MMddHHmmss"));
            if (pTransactionCommandResult != null)
            {
                transactionBankMessageReq.Fields.Add(11, pTransactionCommandResult.STAN);
            }
            transactionBankMessageReq.Fields.Add(12, localDate.ToString("HHmmss"));
            transactionBankMessageReq.Fields.Add(13, localDate.ToString("MMdd"));
            if (pTransactionCommandResult != null)
            {
                transactionBankMessageReq.Fields.Add(22, pTransactionCommandResult.POSEntryMode);
            }
            // Field 37 carries the retrieval reference that the sale sent, read back from the
            // context.
            transactionBankMessageReq.Fields.Add(37, pTransactionContext.ReversalRRN);
            if (pTransactionCommandResult != null && !String.IsNullOrEmpty(pTransactionCommandResult.PinpadSerialNumber))
            {
                // Only the last eight characters of the pinpad serial go into field 41, so a
                // serial of 0012345678 becomes 12345678.
                transactionBankMessageReq.Fields.Add(41, pTransactionCommandResult.PinpadSerialNumber.Substring(pTransactionCommandResult.PinpadSerialNumber.Length - 8));
            }
            // This check runs before anything is sent. Returning here leaves 107 on a result whose
            // ticket holds only the copied entries.
            if (String.IsNullOrEmpty(_ConfigurationAgentSettings.NoAgente))
            {
                if (_Logger != null)
                {
                    _Logger.LogError("Falta Numero de agente");
                }
                transactionBankResult.ResponseCode = "107";
                return transactionBankResult;
            }
            transactionBankMessageReq.Fields.Add(42, _ConfigurationAgentSettings.NoAgente);
            // Dictionary.Add throws if the copied ticket already has this key, and the same holds
            // for the affiliation key below.
            transactionBankResult.Ticket.Add("No. Agente", _ConfigurationAgentSettings.NoAgente);

            if (_ConfigurationAgentSettings.Operdaor != null)
            {
                // PadLeft widens the operator to four characters but never truncates it: "7"
                // becomes "0007", and "12345" stays five characters.
                transactionBankMessageReq.Fields.Add(47, _ConfigurationAgentSettings.Operdaor.PadLeft(4, '0'));
            }
            else
            {
                transactionBankMessageReq.Fields.Add(47, "0000");
            }

            if (String.IsNullOrEmpty(_ConfigurationAgentSettings.NoAfiliacion))
            {
                if (_Logger != null)
                {
                    _Logger.LogError("Falta Numero de Afiliación");
                }
                transactionBankResult.ResponseCode = "113";
                return transactionBankResult;
            }
            transactionBankMessageReq.Fields.Add(48, _ConfigurationAgentSettings.NoAfiliacion);
            transactionBankResult.Ticket.Add("No. Afiliación", _ConfigurationAgentSettings.NoAfiliacion);
            transactionBankMessageReq.Fields.Add(49, pTransactionContext.CurrencyCode);

            // Unlike the sale, the reversal sends fields 54 and 55 whatever their values.
            transactionBankMessageReq.Fields.Add(54, pTransactionContext.AdditionalAmount);
            transactionBankMessageReq.Fields.Add(55, pTransactionCommandResult.EMVTags);

            if (pTransactionCommandResult.EncryptionBlock != null)
            {
                // Field 63 is the key serial number followed directly by the Hex2Ascii form of the
                // encryption block, with no separator.
                string strEncryptionBlock = pTransactionCommandResult.EncryptionBlock.Hex2Ascii();
                transactionBankMessageReq.Fields.Add(63, String.Format("{0}{1}", pTransactionCommandResult.KeySerialNumber, strEncryptionBlock));
            }

            // A new socket is opened for each call and is disconnected on both the success path
            // and the failure path.
            SocketClient socket_cliente = new SocketClient(_ConfigurationAgentSettings.AdquirenteIp, _ConfigurationAgentSettings.AdquirentePort, null);

            if (!socket_cliente.Connect(5000))
            {
                transactionBankResult.ResponseCode = "105";
                return transactionBankResult;
            }

            try
            {
                transactionBankMessageRes = socket_cliente.SendAndReceiveADQ(transactionBankMessageReq, _ConfigurationAgentSettings.AdquirenteSendTimeOut, _ConfigurationAgentSettings.AdquirenteReceiveTimeOut,  _ConfigurationAgentSettings.config.ConfigurationSocketListener.IsMessageEncript);
            }
            catch (Exception anException)
            {
                socket_cliente.Disconnect();
                pTransactionContext.ResponseCode = "109";
                // The code 109 goes on the context rather than the result, because the method
                // leaves by exception and returns no result.
                throw new SocketTimeoutException(anException.Message);
            }
            socket_cliente.Disconnect();
            // When the reply lacks field 39, ResponseCode keeps the value a new TransactionResult
            // starts with.
            if (transactionBankMessageRes.Fields.Contains(39) && transactionBankMessageRes.Fields[39].Value != null)
            {
                transactionBankResult.ResponseCode = transactionBankMessageRes.Fields[39].Value.ToString();
            }
            if (transactionBankMessageRes.Fields.Contains(62) && transactionBankMessageRes.Fields[62].Value != null)
            {
                string[] sepField62 = transactionBankMessageRes.Fields[62].Value.ToString().Split('|');
                // The parser's return value replaces transactionBankResult, so whatever it sets
                // from the split field 62 is kept.
                transactionBankResult = TALVITRO.TransactionLibrary.Helpers.FieldsParser.Field62ADQ(transactionBankResult, sepField62);
            }
            // The EMV and bank-card flags are carried over from the command result unchanged.
            transactionBankResult.IsEMVTransaction = pTransactionCommandResult.IsEMVTransaction;
            transactionBankResult.IsBankCard = pTransactionCommandResult.IsBankCard;
            return transactionBankResult;
        }

        public void Dispose()
        {
        }
    }
}
