/*
 * Sends a bank cancellation to the acquirer as an ISO 8583 message of type 220 and maps the reply
 * into a TransactionResult. ProcessTransaction needs a command result whose CodeResult is "00".
 * That result supplies the STAN, POS entry mode, pinpad serial, EMV data and encrypted block,
 * while the context supplies amounts, codes and the ticket number. A missing agent or affiliation
 * number ends the call with a local response code before any connection is made. After the
 * exchange, reply fields 56 and 62 go to FieldsParser, and field 63 goes to EMVParser, whose
 * issuer tags are repacked into EMVTags.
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
using Trx.Messaging.Iso8583;

namespace TALVITRO.TransactionLibrary.Transactions
{
    /// <summary>
    /// Holds only the agent settings and logger; all per-transaction data arrives through
    /// ProcessTransaction.
    /// </summary>
    public class TransactionServiceBankCancellationClient : ITransactionServiceClient
    {
        // Objeto para los datos de configuracion del Agente
        private ConfigurationAgentSettings _ConfigurationAgentSettings { get; set; }
        private ILog _Logger { get; set; }

        // Constructor recibe la configuracion del Agente
        public TransactionServiceBankCancellationClient(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            _ConfigurationAgentSettings = pConfigurationAgentSettings;
            _Logger = pLogger;
        }

        /// <summary>
        /// Metodo que arma el Iso8583 para la transaccion de Cancelacion Bancaria
        /// </summary>
        /// <param name="pTransactionContext"></param>
        /// <param name="pTransactionCommandResult"></param>
        /// <returns></returns>
        public TransactionResult ProcessTransaction(AbstractTransactionContext pTransactionContext, TransactionResult pTransactionCommandResult)
        {

            // Recibe un pTransactionCommandResult con informacion basica de la transaccion

            TransactionResult transactionResult = new TransactionResult();

            #region Validacion Previa conectar con adqurriente
            // Without a command result nothing is sent and "102" is returned; any CodeResult other
            // than "00" is passed back unchanged.
            if (pTransactionCommandResult == null)
            {
                transactionResult.ResponseCode = "102";
                return transactionResult;
            }
            if (!pTransactionCommandResult.CodeResult.Equals("00"))
            {
                transactionResult.ResponseCode = pTransactionCommandResult.CodeResult;
                return transactionResult;
            }
            #endregion

            // Message type 220, unlike the 200 used by the repayment client.
            Iso8583Message isoRequest = new Iso8583Message(220);
            Iso8583Message isoResponse = new Iso8583Message();

            #region armar ticket inicial
            if (pTransactionCommandResult.Ticket != null)
            {
                transactionResult.Ticket = new Dictionary<string, string>(pTransactionCommandResult.Ticket);
            }
            else
            {
                transactionResult.Ticket = new Dictionary<string, string>();
            }
            transactionResult.Tags = new Dictionary<string, string>();
            #endregion

            #region definir fechas
            // A single DateTime.Now reading feeds fields 7, 12, 13 and 37, so all carry the same
            // local instant. For example, 14:05:09 on 3 March gives "0303140509", "140509" and
            // "0303".
            DateTime auxDateTime = DateTime.Now;

            //PO1
            isoRequest.Fields.Add(3, pTransactionContext.ProcessingCode);
            //PO4
            isoRequest.Fields.Add(4, pTransactionContext.Amount);
            //7 fecha y hora Local 4
            isoRequest.Fields.Add(7, auxDateTime.ToString("MMddHHmmss"));
            //11 STAN 4 
            if (pTransactionCommandResult != null)
            {
                isoRequest.Fields.Add(11, pTransactionCommandResult.STAN);
            }
            //2.12
            isoRequest.Fields.Add(12, auxDateTime.ToString("HHmmss"));
            //2.13
            isoRequest.Fields.Add(13, auxDateTime.ToString("MMdd"));

            // 2.22
            if (pTransactionCommandResult != null)
            {
                isoRequest.Fields.Add(22, pTransactionCommandResult.POSEntryMode);
            }

            // Field 24 comes straight from the agent settings.
            isoRequest.Fields.Add(24, _ConfigurationAgentSettings.InternationalID);

            // "%y" gives the two-digit year; its last digit plus the day of year in three digits,
            // right-padded with zeros to 12 minus the ticket length, is followed by the ticket
            // number to make a 12-character reference.
            string refnum = auxDateTime.ToString("%y");
            // Example: year 2024, day 45, ticket 789 gives "4045" padded to "404500000" plus "789"
            // = "404500000789". A ticket longer than 8 digits makes the reference longer than 12.
            refnum = refnum[1] + auxDateTime.DayOfYear.ToString("000");
            refnum = refnum.PadRight(12 - pTransactionContext.NoTicket.ToString().Length, '0');
            isoRequest.Fields.Add(37, refnum + pTransactionContext.NoTicket);
            #endregion


            
            // The context's authorization code goes into request field 38; the reply's field 38 is
            // read separately into AuthorizationNumber.
            isoRequest.Fields.Add(38, pTransactionContext.AuthorizationCode);

            if (pTransactionCommandResult != null && !string.IsNullOrEmpty(pTransactionCommandResult.PinpadSerialNumber))
            {
                // Keeps the last 8 characters of the pinpad serial; field 41 is left out when
                // there is no serial.
                isoRequest.Fields.Add(41, pTransactionCommandResult.PinpadSerialNumber.Substring(pTransactionCommandResult.PinpadSerialNumber.Length - 8));
            }


            // The agent number is required: without it the error is logged and "107" is returned
            // before connecting, along with the ticket as built so far.
            if (string.IsNullOrEmpty(_ConfigurationAgentSettings.NoAgente))
            {
                if (_Logger != null)
                {
                    _Logger.LogError("Falta Numero de agente");
                }
                transactionResult.ResponseCode = "107";
                return transactionResult;
            }
            else
            {
                // The same agent number goes into field 42 and onto the ticket.
                isoRequest.Fields.Add(42, _ConfigurationAgentSettings.NoAgente);
                transactionResult.Ticket.Add("No. Agente", _ConfigurationAgentSettings.NoAgente);
            }

            // The operator is left-padded with zeros to 4 characters, so "12" becomes "0012"; both
            // null and an empty string end up as "0000".
            if (_ConfigurationAgentSettings.Operdaor != null)
            {
                isoRequest.Fields.Add(47, _ConfigurationAgentSettings.Operdaor.PadLeft(4, '0'));
            }
            else
            {
                isoRequest.Fields.Add(47, "0000");
            }

            // The affiliation number is required in the same way, with "113" returned when it is
            // missing.
            if (string.IsNullOrEmpty(_ConfigurationAgentSettings.NoAfiliacion))
            {
                if (_Logger != null)
                {
                    _Logger.LogError("Falta Numero de Afiliación");
                }
                transactionResult.ResponseCode = "113";
                return transactionResult;
            }
            else
            {
                isoRequest.Fields.Add(48, _ConfigurationAgentSettings.NoAfiliacion);
                transactionResult.Ticket.Add("No. Afiliación", _ConfigurationAgentSettings.NoAfiliacion);
            }


            //49 
            isoRequest.Fields.Add(49, pTransactionContext.CurrencyCode);


            //PO54    
            if (pTransactionContext.AdditionalAmount != decimal.Zero)
                isoRequest.Fields.Add(54, pTransactionContext.AdditionalAmount);

            //2.55 
            isoRequest.Fields.Add(55, pTransactionCommandResult.EMVTags);

            // Field 63 is the key serial number followed by the encryption block converted with
            // Hex2Ascii; it is left out when there is no block.
            if (pTransactionCommandResult.EncryptionBlock != null)
            {
                string encriptBloc = ExtensionMethods.Hex2Ascii(pTransactionCommandResult.EncryptionBlock);
                isoRequest.Fields.Add(63, pTransactionCommandResult.KeySerialNumber + encriptBloc);
            }

            // Instanciar el socket
            TALVITRO.TransactionLibrary.Communication.SocketClient socketClient = new TALVITRO.TransactionLibrary.Communication.SocketClient(_ConfigurationAgentSettings.AdquirenteIp, _ConfigurationAgentSettings.AdquirentePort, _Logger);

            //Hacemos la conexion
            if (!socketClient.Connect(5000))
            {
                // A failed Connect returns "105" without sending; the ticket already holds the
                // agent and affiliation entries.
                transactionResult.ResponseCode = "105";
                return transactionResult;
            }

            // The IsMessageEncript setting is passed through to SendAndReceiveADQ. Any exception
            // during the exchange disconnects the socket, marks the context "109" and is rethrown
            // as SocketTimeoutException with only the original message.
            try
            {
                // Enviar el Iso8583 por el Socket
                isoResponse = socketClient.SendAndReceiveADQ(isoRequest, _ConfigurationAgentSettings.AdquirenteSendTimeOut, _ConfigurationAgentSettings.AdquirenteReceiveTimeOut, _ConfigurationAgentSettings.config.ConfigurationSocketListener.IsMessageEncript);

                // Terminamos el socket
                socketClient.Disconnect();

            }
            catch (Exception ex)
            {
                socketClient.Disconnect();
                pTransactionContext.ResponseCode = "109";
                throw new SocketTimeoutException(ex.Message);
            }

            #region Mejora al Ticket previo a la respueta del adquiriente
            // These entries are added after any completed exchange, whatever the response code.
            // The amount is formatted as currency in the current culture and skipped when zero.
            if (pTransactionContext.Amount != decimal.Zero)
            {
                string AmountString = pTransactionContext.Amount.ToString("C");
                transactionResult.Ticket.Add("Monto", AmountString);
            }

            if (pTransactionCommandResult != null)
            {
                // Se agrega la referencia para el cliente
                string Ref = pTransactionCommandResult.STAN.ToString();
                // Ref is the STAN from the command result, not the field 37 reference.
                transactionResult.Ticket.Add("Ref", Ref);
            }
            #endregion

            // AuthorizationNumber
            if (isoResponse.Fields.Contains(38) && isoResponse.Fields[38].Value != null)
            {
                // Reply fields are read only when present and non-null; otherwise the result keeps
                // its earlier value.
                transactionResult.AuthorizationNumber = isoResponse.Fields[38].Value.ToString();
            }
            // ResponseCode
            if (isoResponse.Fields.Contains(39) && isoResponse.Fields[39].Value != null)
            {
                transactionResult.ResponseCode = isoResponse.Fields[39].Value.ToString();
            }

            // OrigialDataEnd
            if (isoResponse.Fields.Contains(56) && isoResponse.Fields[56].Value != null)
            {
                // The raw field 56 is stored in the result first, because Field56ADQ receives only
                // the result object.
                transactionResult.OriginalDataElemet = isoResponse.Fields[56].Value.ToString();
                // Parser del field56
                transactionResult = FieldsParser.Field56ADQ(transactionResult);
            }

            // Field62
            if (isoResponse.Fields.Contains(62) && isoResponse.Fields[62].Value != null)
            {
                // Field 62 is split on '|' and handed to Field62ADQ, whose returned result
                // replaces the current one.
                var arrayField62 = isoResponse.Fields[62].Value.ToString().Split('|');
                transactionResult = FieldsParser.Field62ADQ(transactionResult, arrayField62);
            }

            //Field63
            if (isoResponse.Fields.Contains(63) && isoResponse.Fields[63].Value != null)
            {

                // The text of field 63 is converted with Ascii2Hex and parsed into tags keyed by
                // strings such as "9100".
                EMVParser emv = new EMVParser(ExtensionMethods.Ascii2Hex(isoResponse.Fields[63].Value.ToString()));

                Dictionary<string, TagEMV> data = emv.getTagsEMV();
                TagEMV emvTag;
                // Rebuilds a tag-length-value byte list from up to three tags, always in the order
                // 91, 71, 72. Each gets one tag byte, a length byte equal to half the character
                // count of its data, then the converted data; for example, 16 characters of data
                // give length 0x08. Missing tags are skipped, and with none EMVTags becomes an
                // empty array.
                List<byte> emvList = new List<byte>();

                if (data.ContainsKey("9100") && data["9100"] != null)
                {
                    emvTag = data["9100"];
                    emvList.Add(0x91);
                    emvList.Add((byte)(emvTag.getDatos().Length / 2));
                    emvList.AddRange(emvTag.getDatos().Ascii2Hex());
                }

                if (data.ContainsKey("7100") && data["7100"] != null)
                {
                    emvTag = data["7100"];
                    emvList.Add(0x71);
                    emvList.Add((byte)(emvTag.getDatos().Length / 2));
                    emvList.AddRange(emvTag.getDatos().Ascii2Hex());
                }

                if (data.ContainsKey("7200") && data["7200"] != null)
                {
                    emvTag = data["7200"];
                    emvList.Add(0x72);
                    emvList.Add((byte)(emvTag.getDatos().Length / 2));
                    emvList.AddRange(emvTag.getDatos().Ascii2Hex());
                }
                transactionResult.EMVTags = emvList.ToArray();
            }
            // The flags are copied from the command result whether or not the reply approved the
            // cancellation.
            transactionResult.IsEMVTransaction = pTransactionCommandResult.IsEMVTransaction;
            transactionResult.IsBankCard = pTransactionCommandResult.IsBankCard;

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
