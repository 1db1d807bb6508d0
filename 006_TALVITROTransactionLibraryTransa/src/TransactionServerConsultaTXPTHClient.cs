/*
 * Builds an ISO 8583 message of type 200 with processing code "650000", sends it over a socket to
 * the configured TALVITRO address and turns the reply into a TransactionResult. The constructor
 * stores the agent settings, the logger and three date/time strings formatted by the caller.
 * ProcessTransaction reads those strings into fields 7, 12 and 13, so one instance stamps every
 * request with the same time. When the command result carries a Track2 the request takes the card
 * path, otherwise it is built from the context's Referencia; the two differ in fields 35 and 126
 * and in whether field 44's balances are read. The ticket starts as a copy of the command result's
 * ticket and collects values from the reply, while fields 110 and 125 go to FieldsParser and
 * ResponseMessage.
 */
using TALVITRO.CommonLibrary.Client;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.TransactionLibrary.Communication;
using TALVITRO.TransactionLibrary.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Trx.Messaging.Iso8583;

namespace TALVITRO.TransactionLibrary.Transactions
{
    /// <summary>
    /// Its state is fixed at construction, so repeated ProcessTransaction calls reuse the same
    /// timestamps and settings.
    /// </summary>
    class TransactionServerConsultaTXPTHClient : ITransactionServiceClient
    {
        private ILog _Logger { get; set; }
        private string _HoraTrx { get; set; }
        private string _FechaTrx { get; set; }
        private string _FechaHoraTrx { get; set; }
        private ConfigurationAgentSettings _ConfigurationAgentSettings { get; set; }

        /// <summary>
        /// The three time strings are put into the message unchanged, so the caller must supply
        /// them already in the layout the server expects.
        /// </summary>
        public TransactionServerConsultaTXPTHClient(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger, string pFechaHoraTrx, string pHoraTrx, string pFechaTrx)
        {
            _Logger = pLogger;
            _HoraTrx = pHoraTrx;
            _FechaTrx = pFechaTrx;
            _FechaHoraTrx = pFechaHoraTrx;
            _ConfigurationAgentSettings = pConfigurationAgentSettings;
        }


        /// <summary>
        /// Permite procesar la transaccion al Servidor TALVITRO
        /// </summary>
        /// <param name="pTransactionContext"></param>
        /// <param name="pTransactionCommandResult"></param>
        /// <returns></returns>
        public TransactionResult ProcessTransaction(AbstractTransactionContext pTransactionContext, TransactionResult pTransactionCommandResult)
        {


            TransactionResult transactionResult = new TransactionResult();

            // Copies the entries into a new dictionary, so entries added below do not change the
            // caller's ticket.
            if (pTransactionCommandResult != null && pTransactionCommandResult.Ticket != null)
            {
                transactionResult.Ticket = new Dictionary<string, string>(pTransactionCommandResult.Ticket);
            }
            else
            {
                transactionResult.Ticket = new Dictionary<string, string>();
            }
            transactionResult.Tags = new Dictionary<string, string>();

            Iso8583Message isoRequest = new Iso8583Message(200);
            Iso8583Message isoResponse = new Iso8583Message();

            isoRequest.Fields.Add(3, "650000");
            isoRequest.Fields.Add(4, pTransactionContext.Amount);

            isoRequest.Fields.Add(7, _FechaHoraTrx);
            // Dictionary.Add throws ArgumentException if the copied ticket already holds this key;
            // the same applies to the later "Monto", "Saldo en Tarjeta", "Saldo Abonado" and "Id
            // TX" entries.
            transactionResult.Ticket.Add("FechaHoraTrx", _FechaHoraTrx);
            // Field 11 is left out when the context has no ConnectionId.
            if (pTransactionContext != null && !string.IsNullOrEmpty(pTransactionContext.ConnectionId))
            {
                isoRequest.Fields.Add(11, pTransactionContext.ConnectionId);
            }
            isoRequest.Fields.Add(12, _HoraTrx);
            isoRequest.Fields.Add(13, _FechaTrx);


            if (pTransactionCommandResult != null)
            {
                isoRequest.Fields.Add(22, pTransactionCommandResult.POSEntryMode);
            }

            isoRequest.Fields.Add(32, _ConfigurationAgentSettings.NoAgente);
            // Field 35 carries the card's Track2 when one was read, otherwise the typed reference.
            if (pTransactionCommandResult != null && pTransactionCommandResult.Track2 != null)
            {
                isoRequest.Fields.Add(35, pTransactionCommandResult.Track2.GetString());
            }
            else
            {
                isoRequest.Fields.Add(35, pTransactionContext.Referencia);
            }

            // A ticket number of zero means there is none, so field 37 and NoTicket stay unset.
            if (pTransactionContext.NoTicket != 0)
            {
                isoRequest.Fields.Add(37, pTransactionContext.NoTicket);
                transactionResult.NoTicket = pTransactionContext.NoTicket.ToString();
            }
            if (pTransactionCommandResult != null && !string.IsNullOrEmpty(pTransactionCommandResult.PinpadSerialNumber))
            {
                // Keeps the last 9 characters of the serial, all of a shorter one.
                isoRequest.Fields.Add(41, pTransactionCommandResult.PinpadSerialNumber.Substring(Math.Max(0, pTransactionCommandResult.PinpadSerialNumber.Length - 9)));
            }
            else if (_ConfigurationAgentSettings != null && !string.IsNullOrEmpty(_ConfigurationAgentSettings.IdTerminal))
            {
                // Without a pinpad serial the configured terminal id is used, and "0" if that is
                // empty too.
                isoRequest.Fields.Add(41, _ConfigurationAgentSettings.IdTerminal);
            }
            else
            {
                isoRequest.Fields.Add(41, "0");
            }


            isoRequest.Fields.Add(46, "000000000000000000");

            isoRequest.Fields.Add(47, _ConfigurationAgentSettings.Operdaor);

            // Field 48 is sent only when agent, group and store are all set: the agent is padded
            // to 19 characters and the group and store to 4 each, 27 in all. For example, agent
            // "123", group "7" and store "15" give sixteen zeros, then "123", "0007" and "0015".
            // PadLeft never truncates, so longer values lengthen the field.
            if (_ConfigurationAgentSettings != null && !string.IsNullOrEmpty(_ConfigurationAgentSettings.NoAgente) && !string.IsNullOrEmpty(_ConfigurationAgentSettings.Grupo) && !string.IsNullOrEmpty(_ConfigurationAgentSettings.Tienda))
            {
                isoRequest.Fields.Add(48, _ConfigurationAgentSettings.NoAgente.PadLeft(19, '0') + _ConfigurationAgentSettings.Grupo.PadLeft(4, '0') + _ConfigurationAgentSettings.Tienda.PadLeft(4, '0'));
            }

            isoRequest.Fields.Add(49, pTransactionContext.CurrencyCode);
            // Field 102 is the configured query SKU followed by "000".
            isoRequest.Fields.Add(102, _ConfigurationAgentSettings.config.AgentSettings.SKUConsulta + "000");
            isoRequest.Fields.Add(108, "000");
            // Defaulting IdCliente to "0" writes back to the caller's context, so the change
            // remains after this call.
            if (string.IsNullOrEmpty(pTransactionContext.IdCliente))
            {
                pTransactionContext.IdCliente = "0";
            }
            // Field 126 is sent only when Referencia is set, even on the card path where its
            // content comes from Track2. It is "0", then Track2 or the reference right-aligned in
            // 40 spaces, then IdCliente zero-padded to 15. For example, reference "12345" with
            // IdCliente "0" gives "0", 35 spaces, "12345" and 15 zeros, 56 characters.
            if (pTransactionContext.Referencia != null)
            {
                string bytesToSend = string.Empty;
                if (pTransactionCommandResult != null && pTransactionCommandResult.Track2 != null)
                {
                    bytesToSend = "0" + pTransactionCommandResult.Track2.GetString().PadLeft(40, ' ') + pTransactionContext.IdCliente.PadLeft(15, '0');
                }
                else
                {
                    bytesToSend = "0" + pTransactionContext.Referencia.PadLeft(40, ' ') + pTransactionContext.IdCliente.PadLeft(15, '0');
                }
                isoRequest.Fields.Add(126, bytesToSend);
            }

            // Instanciar el socket
            TALVITRO.TransactionLibrary.Communication.SocketClient socketClient = new TALVITRO.TransactionLibrary.Communication.SocketClient(_ConfigurationAgentSettings.TALVITROIp, _ConfigurationAgentSettings.TALVITROPort, _Logger);

            //Hacemos la conexion
            if (!socketClient.Connect(5000))
            {
                // If Connect fails, the result is returned with "105" and the ticket built so far,
                // and nothing is sent.
                transactionResult.ResponseCode = "105";
                return transactionResult;
            }

            // Any exception from the exchange, not only a timeout, is logged, marks the context
            // "108", closes the socket and is rethrown as SocketTimeoutException carrying only the
            // original message.
            try
            {
                // Enviar el Iso8583 por el Socket
                isoResponse = socketClient.SendAndReceiveTALVITRO(isoRequest, _ConfigurationAgentSettings.TALVITROSendTimeOut, _ConfigurationAgentSettings.TALVITROReceiveTimeOut);

                // Terminamos el socket
                socketClient.Disconnect();
            }
            catch (Exception ex)
            {
                if (_Logger != null)
                {
                    _Logger.LogError(string.Format("Tiempo de espera agotado: {0}", ex.Message));
                }
                pTransactionContext.ResponseCode = "108";
                socketClient.Disconnect();
                throw new SocketTimeoutException(ex.Message);
            }



            //AuthorizationNumber
            if (isoResponse.Fields.Contains(38) && isoResponse.Fields[38].Value != null)
            {
                transactionResult.AuthorizationNumber = isoResponse.Fields[38].Value.ToString();
            }
            //ResponseCode
            if (isoResponse.Fields.Contains(39) && isoResponse.Fields[39].Value != null)
            {
                transactionResult.ResponseCode = isoResponse.Fields[39].Value.ToString();
            }
            //Monto
            if (isoResponse.Fields.Contains(4) && isoResponse.Fields[4].Value != null)
            {
                string montoString = isoResponse.Fields[4].Value.ToString().format_amount();
                transactionResult.Ticket.Add("Monto", montoString);
            }
            // The additional amount comes from the request context, not the reply, formatted as
            // currency in the current culture.
            if (pTransactionContext.AdditionalAmount != decimal.Zero)
            {
                transactionResult.Ticket.Add("Monto Adicional", pTransactionContext.AdditionalAmount.ToString("C"));
            }
            //Field44
            if (isoResponse.Fields.Contains(44) && isoResponse.Fields[44].Value != null && pTransactionCommandResult != null && pTransactionCommandResult.Track2 != null)
            {
                string field44 = isoResponse.Fields[44].Value.ToString();
                if (field44.Length == 37)
                {
                    string saldo = field44.Substring(13, 12).format_amount();
                    transactionResult.Ticket.Add("Saldo en Tarjeta", saldo);

                    if (!field44.Substring(25, 12).Equals("000000000000"))
                    {
                        string saldoAbonado = field44.Substring(25, 12).format_amount();
                        transactionResult.Ticket.Add("Saldo Abonado", saldoAbonado);
                    }
                }
            }
            if (isoResponse.Fields.Contains(72) && isoResponse.Fields[72].Value != null)
            {
                string tx = isoResponse.Fields[72].Value.ToString();
                // Id TX keeps at most the first 12 characters of field 72.
                if (tx.Length < 12)
                {
                    transactionResult.Ticket.Add("Id TX", tx);
                }
                else
                {
                    transactionResult.Ticket.Add("Id TX", tx.Substring(0, 12));
                }

            }
            //Field110
            if (isoResponse.Fields.Contains(110) && isoResponse.Fields[110].Value != null)
            {
                // The first three characters of field 110 are dropped before splitting on '|'; the
                // result returned by FieldsParser replaces the current one.
                var arrayField110 = isoResponse.Fields[110].Value.ToString().Substring(3).Split('|');
                transactionResult = FieldsParser.Field110TALVITRO(transactionResult, arrayField110);
            }
            //Field125
            if (isoResponse.Fields.Contains(125) && isoResponse.Fields[125] != null)
            {
                Encoding encode = Encoding.GetEncoding("ISO-8859-1");
                transactionResult.ResponseMessage = encode.GetString(isoResponse.Fields[125].GetBytes());
            }
            return transactionResult;
        }


        /// <summary>
        /// Nothing to release here; the socket is created and disconnected inside
        /// ProcessTransaction.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
