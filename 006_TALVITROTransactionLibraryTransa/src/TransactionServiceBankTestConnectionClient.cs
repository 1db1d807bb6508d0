/*
 * Sends an ISO 8583 network management request (message type 800) to the acquirer and maps the
 * reply onto a new TransactionResult. When the command result carries an information code, the
 * request also carries key data in fields 62, 63 and 70. The early exits match the sale: 102 with
 * no command result, the command's own code when it is not 00, 107 without an agent number, and
 * 105 when the socket does not connect. From the reply, the response code, the field 62 entries
 * and the field 70 code are copied onto the result. The retrieval reference built here is not
 * stored on the context.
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
    public class TransactionServiceBankTestConnectionClient : ITransactionServiceClient
    {
        private ConfigurationAgentSettings _ConfigurationAgentSettings;
        private ILog _Logger;

        public TransactionServiceBankTestConnectionClient(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            _ConfigurationAgentSettings = pConfigurationAgentSettings;
            _Logger = pLogger;


        }

        public TransactionResult ProcessTransaction(AbstractTransactionContext pTransactionContext, TransactionResult pTransactionCommandResult)
        {
            TransactionResult transactionBankResult = new TransactionResult();
            if (pTransactionCommandResult == null)
            {
                transactionBankResult.ResponseCode = "102";
                return transactionBankResult;
            }
            if (!pTransactionCommandResult.CodeResult.Equals("00"))
            {
                transactionBankResult.ResponseCode = pTransactionCommandResult.CodeResult;
                return transactionBankResult;
            }

            Trx.Messaging.Iso8583.Iso8583Message transactionBankMessageReq = new Trx.Messaging.Iso8583.Iso8583Message(800);
            Trx.Messaging.Iso8583.Iso8583Message transactionBankMessageRes = new Trx.Messaging.Iso8583.Iso8583Message();
            if (pTransactionCommandResult.Ticket != null)
            {
                transactionBankResult.Ticket = new Dictionary<string, string>(pTransactionCommandResult.Ticket);
            }
            else
            {
                transactionBankResult.Ticket = new Dictionary<string, string>();
            }
            transactionBankResult.Tags = new Dictionary<string, string>();

            DateTime localDate = DateTime.Now;

            // Unlike the sale, this request takes its processing code from the context and sends
            // no amount, transmission time or terminal field.
            transactionBankMessageReq.Fields.Add(3, pTransactionContext.ProcessingCode);
            if (pTransactionCommandResult != null)
            {
                transactionBankMessageReq.Fields.Add(11, pTransactionCommandResult.STAN);
            }
            transactionBankMessageReq.Fields.Add(12, localDate.ToString("HHmmss"));
            transactionBankMessageReq.Fields.Add(13, localDate.ToString("MMdd"));

            // This reference is built the same way as in the sale flow: last digit of the year,
            // day of the year in three digits, zero padding, then the ticket number.
            var refnum = localDate.ToString("%y");
            refnum = refnum[1] + localDate.DayOfYear.ToString("000");
            refnum = refnum.PadRight((12 - pTransactionContext.NoTicket.ToString().Length), '0');

            // The reference sent in field 37 is not kept after the request, unlike the sale's
            // reference.
            transactionBankMessageReq.Fields.Add(37, refnum + pTransactionContext.NoTicket);

            // Field 39 is set to 99 in the request itself.
            transactionBankMessageReq.Fields.Add(39, "99");

            // Only the agent number is checked and sent for this message; no affiliation number is
            // used.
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
            transactionBankResult.Ticket.Add("No. Agente", _ConfigurationAgentSettings.NoAgente);

            // Fields 62, 63 and 70 are all skipped when InformationCode is empty, which leaves a
            // plain network message.
            if (!String.IsNullOrEmpty(pTransactionCommandResult.InformationCode))
            {
                if (!String.IsNullOrEmpty(pTransactionCommandResult.PinpadSerialNumber) && pTransactionCommandResult.KeySerialNumber != null)
                {
                    // Field 62 needs both a pinpad serial and a key serial number. With key serial
                    // K1 and serial P9, the field reads S003=K1|S004=P9.
                    transactionBankMessageReq.Fields.Add(62, "S003=" + pTransactionCommandResult.KeySerialNumber + "|S004=" + pTransactionCommandResult.PinpadSerialNumber);
                }

                if (pTransactionCommandResult.TransportKey != null)
                {
                    // Both the transport key and its check value go through Hex2Ascii before they
                    // are placed as KCV=...|DATA=... in field 63.
                    string strTransportKey = pTransactionCommandResult.TransportKey.Hex2Ascii();
                    string strKCVTransportKey = pTransactionCommandResult.KCVTransportKey.Hex2Ascii();
                    transactionBankMessageReq.Fields.Add(63, String.Format("KCV={0}|DATA={1}", strKCVTransportKey, strTransportKey));
                }
                transactionBankMessageReq.Fields.Add(70, pTransactionCommandResult.InformationCode);
            }

            SocketClient socket_cliente = new SocketClient(_ConfigurationAgentSettings.AdquirenteIp, _ConfigurationAgentSettings.AdquirentePort, _Logger);

            if (!socket_cliente.Connect(5000))
            {
                transactionBankResult.ResponseCode = "105";
                return transactionBankResult;
            }

            try
            {
                transactionBankMessageRes = socket_cliente.SendAndReceiveADQ(transactionBankMessageReq, _ConfigurationAgentSettings.AdquirenteSendTimeOut, _ConfigurationAgentSettings.AdquirenteReceiveTimeOut, _ConfigurationAgentSettings.config.ConfigurationSocketListener.IsMessageEncript);
            }
            catch (Exception anException)
            {
                socket_cliente.Disconnect();
                // The failure code lands on the context because the method leaves by exception.
                pTransactionContext.ResponseCode = "109";
                throw new SocketTimeoutException(anException.Message);
            }
            socket_cliente.Disconnect();
            if (transactionBankMessageRes.Fields.Contains(39) && transactionBankMessageRes.Fields[39].Value != null)
            {
                transactionBankResult.ResponseCode = transactionBankMessageRes.Fields[39].Value.ToString();
            }
            if (transactionBankMessageRes.Fields.Contains(62) && transactionBankMessageRes.Fields[62].Value != null)
            {
                string[] sepField62 = transactionBankMessageRes.Fields[62].Value.ToString().Split('|');
                transactionBankResult = TALVITRO.TransactionLibrary.Helpers.FieldsParser.Field62ADQ(transactionBankResult, sepField62);
            }
            if (transactionBankMessageRes.Fields.Contains(70) && transactionBankMessageRes.Fields[70].Value != null)
            {
                // int.Parse throws FormatException when field 70 of the reply is not a plain
                // integer. By that point the socket is already closed.
                transactionBankResult.StrNetMgmtInfCode = int.Parse(transactionBankMessageRes.Fields[70].Value.ToString());
            }
            return transactionBankResult;
        }

        public void Dispose()
        {
        }
    }
}
