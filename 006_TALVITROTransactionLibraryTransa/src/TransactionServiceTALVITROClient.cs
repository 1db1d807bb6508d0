/*
 * Sends a financial request (message type 200) to the TALVITRO host, which is a different endpoint
 * and exchange from the acquirer clients. The request is built from the context, the optional
 * command result and the agent settings. The reply is mapped onto a result whose ticket collects
 * amounts, balances and a transaction id. A FechaHoraTrx entry in the context's dictionaryData
 * overrides the clock for fields 7, 12 and 13, and the chosen value is written to both the result
 * ticket and the context ticket. When the exchange fails, the same timestamps are passed to
 * TransactionServerConsultaTXPTHClient, whose result is returned instead.
 */
using TALVITRO.CommonLibrary.Client;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.TransactionLibrary.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TALVITRO.TransactionLibrary.Transactions
{
    public class TransactionServiceTALVITROClient : ITransactionServiceClient
    {
        private ConfigurationAgentSettings _ConfigurationAgentSettings;
        private ILog _Logger;

        public TransactionServiceTALVITROClient(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            _ConfigurationAgentSettings = pConfigurationAgentSettings;
            _Logger = pLogger;
        }

        public TransactionResult ProcessTransaction(AbstractTransactionContext pTransactionContext, TransactionResult pTransactionCommandResult)
        {
            TransactionResult transactionTALVITROResult = new TransactionResult();
            // Unlike the bank clients, a null command result is allowed. The ticket then starts
            // empty, and the fields drawn from the command result are left out or replaced by
            // context values.
            if (pTransactionCommandResult != null && pTransactionCommandResult.Ticket != null)
            {
                transactionTALVITROResult.Ticket = new Dictionary<string, string>(pTransactionCommandResult.Ticket);
            }
            else
            {
                transactionTALVITROResult.Ticket = new Dictionary<string, string>();
            }
            transactionTALVITROResult.Tags = new Dictionary<string, string>();

            Trx.Messaging.Iso8583.Iso8583Message transactionTALVITROMessageReq = new Trx.Messaging.Iso8583.Iso8583Message(200);
            Trx.Messaging.Iso8583.Iso8583Message transactionTALVITROMessageRes = new Trx.Messaging.Iso8583.Iso8583Message();
            DateTime localDate = DateTime.Now;

            transactionTALVITROMessageReq.Fields.Add(3, "650000");
            transactionTALVITROMessageReq.Fields.Add(4, pTransactionContext.Amount);
            // A FechaHoraTrx value is taken to be in MMddHHmmss form. Field 12 uses its characters
            // from index 4 and field 13 its first four, so 0315142530 gives 142530 and 0315.
            string strDateTime = localDate.ToString("MMddHHmmss");
            if (pTransactionContext.dictionaryData.ContainsKey("FechaHoraTrx"))
            {
                strDateTime = pTransactionContext.dictionaryData["FechaHoraTrx"];
            }
            transactionTALVITROMessageReq.Fields.Add(7, strDateTime);
            transactionTALVITROResult.Ticket.Add("FechaHoraTrx", strDateTime);

            // An existing context ticket gains the timestamp through Add, which throws if a
            // FechaHoraTrx key is already present. A missing context ticket is replaced by a copy
            // of the result ticket built so far.
            if (pTransactionContext != null && pTransactionContext.Ticket != null)
            {
                pTransactionContext.Ticket.Add("FechaHoraTrx", strDateTime);
            }
            else
            {
                pTransactionContext.Ticket = new Dictionary<string, string>(transactionTALVITROResult.Ticket);
            }

            if (pTransactionContext != null && !String.IsNullOrEmpty(pTransactionContext.ConnectionId))
            {
                // The connection id fills field 11 here, and the field is omitted when the id is
                // empty.
                transactionTALVITROMessageReq.Fields.Add(11, pTransactionContext.ConnectionId);
            }
            string strTime = localDate.ToString("HHmmss");
            if (pTransactionContext.dictionaryData.ContainsKey("FechaHoraTrx"))
            {
                strTime = pTransactionContext.dictionaryData["FechaHoraTrx"].Substring(4);
            }
            transactionTALVITROMessageReq.Fields.Add(12, strTime);

            string strDate = localDate.ToString("MMdd");
            if (pTransactionContext.dictionaryData.ContainsKey("FechaHoraTrx"))
            {
                strDate = pTransactionContext.dictionaryData["FechaHoraTrx"].Substring(0, 4);
            }

            transactionTALVITROMessageReq.Fields.Add(13, strDate);
            if (pTransactionCommandResult != null)
            {
                transactionTALVITROMessageReq.Fields.Add(22, pTransactionCommandResult.POSEntryMode);
            }

            if (String.IsNullOrEmpty(_ConfigurationAgentSettings.NoAgente))
            {
                if (_Logger != null)
                {
                    _Logger.LogError("Falta Numero de agente");
                }
                transactionTALVITROResult.ResponseCode = "107";
                return transactionTALVITROResult;
            }
            // The agent number goes in field 32 for this host, where the bank clients use field
            // 42.
            transactionTALVITROMessageReq.Fields.Add(32, _ConfigurationAgentSettings.NoAgente);
            transactionTALVITROResult.Ticket.Add("No. Agente", _ConfigurationAgentSettings.NoAgente);

            // Field 35 holds the card's track 2 text when there is one, and otherwise the
            // context's reference.
            if (pTransactionCommandResult != null && pTransactionCommandResult.Track2 != null)
            {
                transactionTALVITROMessageReq.Fields.Add(35, pTransactionCommandResult.Track2.GetString());
            }
            else
            {
                transactionTALVITROMessageReq.Fields.Add(35, pTransactionContext.Referencia);
            }

            if (pTransactionContext.NoTicket != 0)
            {
                // A zero ticket number leaves field 37 out.
                transactionTALVITROMessageReq.Fields.Add(37, pTransactionContext.NoTicket);
            }

            if (pTransactionCommandResult != null && !String.IsNullOrEmpty(pTransactionCommandResult.PinpadSerialNumber))
            {
                // This host uses the last nine characters of the serial (all of a shorter one), not
                // eight as the acquirer does.
                transactionTALVITROMessageReq.Fields.Add(41, pTransactionCommandResult.PinpadSerialNumber.Substring(Math.Max(0, pTransactionCommandResult.PinpadSerialNumber.Length - 9)));
            }
            else if (_ConfigurationAgentSettings != null && !String.IsNullOrEmpty(_ConfigurationAgentSettings.IdTerminal))
            {
                // Without a pinpad serial, the configured terminal id is used; without that, the
                // literal 0.
                transactionTALVITROMessageReq.Fields.Add(41, _ConfigurationAgentSettings.IdTerminal);
            }
            else
            {
                transactionTALVITROMessageReq.Fields.Add(41, "0");
            }

            transactionTALVITROMessageReq.Fields.Add(46, "000000000000000000");

            // The operator is sent as configured, without the four-digit padding that the bank
            // clients apply.
            transactionTALVITROMessageReq.Fields.Add(47, _ConfigurationAgentSettings.Operdaor);

            if (_ConfigurationAgentSettings != null && !String.IsNullOrEmpty(_ConfigurationAgentSettings.NoAgente)
                && !String.IsNullOrEmpty(_ConfigurationAgentSettings.Grupo) && !String.IsNullOrEmpty(_ConfigurationAgentSettings.Tienda))
            {
                // Field 48 is 27 characters: the agent padded to 19, the group to 4 and the store
                // to 4. Agent 123, group 1 and store 22 give sixteen zeros, then 123, 0001 and
                // 0022. If any of the three is empty, the field is not sent.
                transactionTALVITROMessageReq.Fields.Add(48,
                    _ConfigurationAgentSettings.NoAgente.PadLeft(19, '0') +
                    _ConfigurationAgentSettings.Grupo.PadLeft(4, '0') +
                    _ConfigurationAgentSettings.Tienda.PadLeft(4, '0'));
            }
            transactionTALVITROMessageReq.Fields.Add(49, pTransactionContext.CurrencyCode);

            // The service SKU takes precedence over the payment-method SKU, and either one is
            // followed by 000.
            if (!String.IsNullOrEmpty(pTransactionContext.SkuServicio))
            {
                transactionTALVITROMessageReq.Fields.Add(102, pTransactionContext.SkuServicio + "000");
            }
            else if (pTransactionCommandResult != null && !String.IsNullOrEmpty(pTransactionCommandResult.SkuMedioDePago))
            {
                transactionTALVITROMessageReq.Fields.Add(102, pTransactionCommandResult.SkuMedioDePago + "000");
            }
            else
            {
                // Without either SKU, the method returns a fresh result holding only 111 and drops
                // the ticket built so far. The context ticket keeps the timestamp added above.
                return new TransactionResult { ResponseCode = "111" };
            }
            transactionTALVITROMessageReq.Fields.Add(108, "000");

            if (String.IsNullOrEmpty(pTransactionContext.IdCliente))
            {
                // Defaulting IdCliente to 0 changes the caller's context, so later users of that
                // context see 0 as well.
                pTransactionContext.IdCliente = "0";
            }

            if (pTransactionContext.Referencia != null)
            {
                // Field 126 is 0, then the track 2 text or the reference right-aligned in 40
                // spaces, then the client id zero-padded to 15: 56 characters when both fit. The
                // field is built only when a reference exists, even when the track is what gets
                // sent.
                string strTALVITROData = string.Empty;
                if (pTransactionCommandResult != null && pTransactionCommandResult.Track2 != null)
                {
                    strTALVITROData = String.Format("{0}{1}{2}", "0", pTransactionCommandResult.Track2.GetString().PadLeft(40, ' '), pTransactionContext.IdCliente.PadLeft(15, '0'));
                    //Pasamos el Track del Cliente no la Referencia 
                }
                else
                {
                    strTALVITROData = String.Format("{0}{1}{2}", "0", pTransactionContext.Referencia.PadLeft(40, ' '), pTransactionContext.IdCliente.PadLeft(15, '0'));
                }

                transactionTALVITROMessageReq.Fields.Add(126, strTALVITROData);
            }

            SocketClient socket_cliente = new SocketClient(_ConfigurationAgentSettings.TALVITROIp, _ConfigurationAgentSettings.TALVITROPort, _Logger);
            if (!socket_cliente.Connect(5000))
            {
                transactionTALVITROResult.ResponseCode = "105";
                return transactionTALVITROResult;
            }

            try
            {
                // Disconnect sits inside the try, so it runs here only after a successful
                // exchange; the catch block disconnects separately.
                transactionTALVITROMessageRes = socket_cliente.SendAndReceiveTALVITRO(transactionTALVITROMessageReq, _ConfigurationAgentSettings.TALVITROSendTimeOut, _ConfigurationAgentSettings.TALVITROReceiveTimeOut);
                socket_cliente.Disconnect();
            }
            catch (Exception)
            {
                socket_cliente.Disconnect();
                try
                {
                    // The fallback query receives the exact date-time, time and date strings that
                    // this request sent in fields 7, 12 and 13.
                    TransactionServerConsultaTXPTHClient transactionClientConsulta = new TransactionServerConsultaTXPTHClient(_ConfigurationAgentSettings, _Logger,
                                                                                                                            strDateTime, strTime, strDate);
                    transactionTALVITROResult = transactionClientConsulta.ProcessTransaction(pTransactionContext, pTransactionCommandResult);
                    // The fallback's result is returned as it is, so none of the reply mapping
                    // below applies to it.
                    return transactionTALVITROResult;
                }
                catch (Exception anExceptionTwo)
	            {
                    if (_Logger != null)
                    {
		                _Logger.LogError(string.Format("Tiempo de espera agotado: {0}", anExceptionTwo.Message));
		            }
                    // The code 108 is set on the context before the timeout exception leaves,
                    // since no result is returned.
                    pTransactionContext.ResponseCode = "108";
                    throw new SocketTimeoutException(anExceptionTwo.Message);
	            }

            }

            if (transactionTALVITROMessageRes.Fields.Contains(38) && transactionTALVITROMessageRes.Fields[38].Value != null)
            {
                transactionTALVITROResult.AuthorizationNumber = transactionTALVITROMessageRes.Fields[38].Value.ToString();
            }
            if (transactionTALVITROMessageRes.Fields.Contains(39) && transactionTALVITROMessageRes.Fields[39].Value != null)
            {
                transactionTALVITROResult.ResponseCode = transactionTALVITROMessageRes.Fields[39].Value.ToString();
            }
            if (transactionTALVITROMessageRes.Fields.Contains(4) && transactionTALVITROMessageRes.Fields[4].Value != null)
            {
                // The ticket shows the amount from the reply, after format_amount, rather than the
                // requested amount.
                string fieldAmount = transactionTALVITROMessageRes.Fields[4].Value.ToString().format_amount();
                transactionTALVITROResult.Ticket.Add("Monto", fieldAmount);
            }
            if (pTransactionContext.AdditionalAmount != 0)
            {
                transactionTALVITROResult.Ticket.Add("Monto Adicional", pTransactionContext.AdditionalAmount.ToString("C"));
            }
            if (transactionTALVITROMessageRes.Fields.Contains(44) && transactionTALVITROMessageRes.Fields[44].Value != null
                && pTransactionCommandResult != null && pTransactionCommandResult.Track2 != null)
            {
                string strAdditionalAmount = transactionTALVITROMessageRes.Fields[44].Value.ToString();
                // Field 44 is read only when there is a card track and only when it is exactly 37
                // characters long. Characters 13 to 24 are the card balance. Characters 25 to 36
                // are a deposited amount, shown only when they are not all zeros.
                if (strAdditionalAmount.Length == 37)
                {
                    string strAmountCard = strAdditionalAmount.Substring(13, 12).format_amount();
                    transactionTALVITROResult.Ticket.Add("Saldo en Tarjeta", strAmountCard);

                    if (!strAdditionalAmount.Substring(25, 12).Equals("000000000000"))
                    {
                        string strAmountDeposit = strAdditionalAmount.Substring(25, 12).format_amount();
                        transactionTALVITROResult.Ticket.Add("Saldo Abonado", strAmountDeposit);
                    }
                }
            }
            if (transactionTALVITROMessageRes.Fields.Contains(72) && transactionTALVITROMessageRes.Fields[72].Value != null)
            {
                string strNoTransaccion = transactionTALVITROMessageRes.Fields[72].Value.ToString();
                // The transaction id is cut to its first 12 characters when it is longer.
                if (strNoTransaccion.Length < 12)
                {
                    transactionTALVITROResult.Ticket.Add("Id TX", strNoTransaccion);
                }
                else
                {
                    transactionTALVITROResult.Ticket.Add("Id TX", strNoTransaccion.Substring(0, 12));
                }
            }
            if (transactionTALVITROMessageRes.Fields.Contains(110) && transactionTALVITROMessageRes.Fields[110].Value != null)
            {
                // The first three characters of field 110 are dropped before the split on |, so a
                // value such as 012A|B yields A and B.
                string[] sepField110 = transactionTALVITROMessageRes.Fields[110].Value.ToString().Substring(3).Split('|');
                transactionTALVITROResult = TALVITRO.TransactionLibrary.Helpers.FieldsParser.Field110TALVITRO(transactionTALVITROResult, sepField110);
            }
            // This check tests the field rather than its Value. The text is decoded from the
            // field's raw bytes as ISO-8859-1.
            if (transactionTALVITROMessageRes.Fields.Contains(125) && transactionTALVITROMessageRes.Fields[125] != null)
            {
                System.Text.Encoding enc2 = System.Text.Encoding.GetEncoding("ISO-8859-1");
                transactionTALVITROResult.ResponseMessage = enc2.GetString(transactionTALVITROMessageRes.Fields[125].GetBytes());
            }
            return transactionTALVITROResult;
        }

        public void Dispose()
        {
        }
    }
}
