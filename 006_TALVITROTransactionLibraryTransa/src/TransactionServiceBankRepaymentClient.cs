/*
 * Sends a bank repayment to the acquirer as an ISO 8583 message of type 200 and maps the reply
 * into a TransactionResult. The request follows the cancellation client field by field, except
 * that field 54 is sent even when zero and the socket is closed after the try block.
 * ProcessTransaction needs a command result with CodeResult "00" and agent and affiliation numbers
 * in the settings; otherwise it returns a local code without connecting. Reply fields 38, 39, 56,
 * 62 and 63 are read into the result, with 56 and 62 handed to FieldsParser and EMV tags 91, 71
 * and 72 repacked into EMVTags.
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
    public class TransactionServiceBankRepaymentClient : ITransactionServiceClient
    {
        // Objeto para los datos de configuracion del Agente
        private ConfigurationAgentSettings _ConfigurationAgentSettings { get; set; }
        private ILog _Logger { get; set; }

        // Constructor recibe la configuracion del Agente
        public TransactionServiceBankRepaymentClient(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            _ConfigurationAgentSettings = pConfigurationAgentSettings;
            _Logger = pLogger;
        }

        /// <summary>
        /// Metodo que arma el Iso8583 para la transaccion de Reembolso Bancario
        /// </summary>
        /// <param name="pTransactionContext"></param>
        /// <param name="pTransactionCommandResult"></param>
        /// <returns></returns>
        public TransactionResult ProcessTransaction(AbstractTransactionContext pTransactionContext, TransactionResult pTransactionCommandResult)
        {

            // Recibe un pTransactionCommandResult con informacion basica de la transaccion

            TransactionResult transactionResult = new TransactionResult();
            #region Validacion Previa conectar con adqurriente
            // A null command result returns "102" without sending; a CodeResult other than "00" is
            // returned as the response code.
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

            // Message type 200, where the cancellation client uses 220.
            Iso8583Message isoRequest = new Iso8583Message(200);
            Iso8583Message isoResponse = new Iso8583Message();

            #region ticket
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
            // All date fields and the field 37 reference derive from this one local reading, so
            // they always agree with each other.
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

            // Reference is the last year digit plus the day of year in three digits, zero-padded,
            // then the ticket number; for example year 2024, day 45, ticket 789 gives
            // "404500000789".
            string refnum = auxDateTime.ToString("%y");
            refnum = refnum[1] + auxDateTime.DayOfYear.ToString("000");
            refnum = refnum.PadRight(12 - pTransactionContext.NoTicket.ToString().Length, '0');
            isoRequest.Fields.Add(37, refnum + pTransactionContext.NoTicket);
            #endregion


            // The context's authorization code is sent in request field 38; the reply's own field
            // 38 is read later into AuthorizationNumber.
            isoRequest.Fields.Add(38, pTransactionContext.AuthorizationCode);

            if (pTransactionCommandResult != null && !string.IsNullOrEmpty(pTransactionCommandResult.PinpadSerialNumber))
            {
                // Uses the last 8 characters of the pinpad serial; field 41 is omitted when the
                // serial is empty.
                isoRequest.Fields.Add(41, pTransactionCommandResult.PinpadSerialNumber.Substring(pTransactionCommandResult.PinpadSerialNumber.Length - 8));
            }


            // Without an agent number the error is logged and "107" is returned before any
            // connection.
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
                isoRequest.Fields.Add(42, _ConfigurationAgentSettings.NoAgente);
                transactionResult.Ticket.Add("No. Agente", _ConfigurationAgentSettings.NoAgente);
            }

            // The operator is left-padded with zeros to 4 characters; null sends "0000".
            if (_ConfigurationAgentSettings.Operdaor != null)
            {
                isoRequest.Fields.Add(47, _ConfigurationAgentSettings.Operdaor.PadLeft(4, '0'));
            }
            else
            {
                isoRequest.Fields.Add(47, "0000");
            }

            // Without an affiliation number the error is logged and "113" is returned before any
            // connection.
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
            isoRequest.Fields.Add(54, pTransactionContext.AdditionalAmount);

            //2.55 
            isoRequest.Fields.Add(55, pTransactionCommandResult.EMVTags);
            // When an encryption block exists, field 63 is the key serial number followed by the
            // block converted with Hex2Ascii.
            if (pTransactionCommandResult.EncryptionBlock != null)
            {
                string encriptBloc = ExtensionMethods.Hex2Ascii(pTransactionCommandResult.EncryptionBlock);
                isoRequest.Fields.Add(63, pTransactionCommandResult.KeySerialNumber + encriptBloc);
            }

            #region transaccion al servidor

            transactionResult.Ticket = new Dictionary<string, string>();
            transactionResult.Tags = new Dictionary<string, string>();


            // Instanciar el socket
            TALVITRO.TransactionLibrary.Communication.SocketClient socketClient = new TALVITRO.TransactionLibrary.Communication.SocketClient(_ConfigurationAgentSettings.AdquirenteIp, _ConfigurationAgentSettings.AdquirentePort, _Logger);
            //Hacemos la conexion
            if (!socketClient.Connect(5000))
            {
                // A failed Connect returns "105" and no request is sent.
                transactionResult.ResponseCode = "105";
                return transactionResult;
            }



            // Only the exchange is inside the try. A failure there disconnects, sets "109" on the
            // context and is rethrown as SocketTimeoutException. The Disconnect after the block
            // runs only on success, and its own exceptions propagate unwrapped.
            try
            {
                // Enviar el Iso8583 por el Socket
                isoResponse = socketClient.SendAndReceiveADQ(isoRequest, _ConfigurationAgentSettings.AdquirenteSendTimeOut, _ConfigurationAgentSettings.AdquirenteReceiveTimeOut, _ConfigurationAgentSettings.config.ConfigurationSocketListener.IsMessageEncript);
            }
            catch (Exception ex)
            {
                socketClient.Disconnect();
                pTransactionContext.ResponseCode = "109";
                throw new SocketTimeoutException(ex.Message);
            }

            // Terminamos el socket
            socketClient.Disconnect();
            #endregion


            #region Mejora al Ticket previo a la respueta del adquiriente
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
                // Ref is the STAN taken from the command result.
                transactionResult.Ticket.Add("Ref", Ref);
            }
            #endregion

            // AuthorizationNumber
            if (isoResponse.Fields.Contains(38) && isoResponse.Fields[38].Value != null)
            {
                // Reply fields are read only when present and non-null.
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
                // The raw field 56 is stored before Field56ADQ runs, since that parser receives
                // only the result object.
                transactionResult.OriginalDataElemet = isoResponse.Fields[56].Value.ToString();
                // Parser del field56
                transactionResult = FieldsParser.Field56ADQ(transactionResult);

            }

            // Field62
            if (isoResponse.Fields.Contains(62) && isoResponse.Fields[62].Value != null)
            {
                var arrayField62 = isoResponse.Fields[62].Value.ToString().Split('|');
                // The pieces of field 62 split on '|' go to Field62ADQ, whose returned result
                // replaces the current one.
                transactionResult = FieldsParser.Field62ADQ(transactionResult, arrayField62);
            }

            //Field63
            if (isoResponse.Fields.Contains(63) && isoResponse.Fields[63].Value != null)
            {

                // The text of field 63 is converted with Ascii2Hex and parsed into tags keyed by
                // strings.
                EMVParser emv = new EMVParser(ExtensionMethods.Ascii2Hex(isoResponse.Fields[63].Value.ToString()));

                Dictionary<string, TagEMV> data = emv.getTagsEMV();
                TagEMV emvTag;
                // Builds tag-length-value bytes in the fixed order 91, 71, 72. Each length byte is
                // half the data's character count, so 20 characters give 0x0A. Absent tags are
                // skipped, and with none EMVTags becomes an empty array.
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
            // The flags come from the command result regardless of the reply's response code.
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
