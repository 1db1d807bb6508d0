/*
 * Sends an acquirer sale as an ISO 8583 financial request (message type 200), built from the
 * context and the pinpad's command result. It then turns the reply into a TransactionResult with
 * ticket entries and issuer EMV data. The method returns 102 at once when there is no command
 * result, and passes on any command code other than 00. A single clock reading feeds the date
 * fields and the retrieval reference. That time and reference are stored on the context as
 * ReversalDateTime and ReversalRRN, both after a reply and before a send failure is rethrown, and
 * the reverse client reads them from there.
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

namespace TALVITRO.TransactionLibrary.Transactions
{
    public class TransactionServiceBankSaleClient : ITransactionServiceClient
    {

        private ConfigurationAgentSettings _ConfigurationAgentSettings;
        private ILog _Logger;


        public TransactionServiceBankSaleClient(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            _ConfigurationAgentSettings = pConfigurationAgentSettings;
            _Logger = pLogger;
        }

        public TransactionResult ProcessTransaction(AbstractTransactionContext pTransactionContext, TransactionResult pTransactionCommandResult)
        {
            TransactionResult transactionBankResult = new TransactionResult();
            // A null command result returns 102 before any message is built.
            if (pTransactionCommandResult == null)
            {
                transactionBankResult.ResponseCode = "102";
                return transactionBankResult;
            }
            // Any pinpad outcome other than 00 is returned as the response code without contacting
            // the acquirer. CodeResult must be non-null for this comparison.
            if (!pTransactionCommandResult.CodeResult.Equals("00"))
            {
                transactionBankResult.ResponseCode = pTransactionCommandResult.CodeResult;
                return transactionBankResult;
            }
            Trx.Messaging.Iso8583.Iso8583Message transactionBankMessageReq = new Trx.Messaging.Iso8583.Iso8583Message(200);

            // The clock is read once, so fields 7, 12 and 13, the retrieval reference and the
            // stored ReversalDateTime all describe the same instant.
            DateTime localDate = DateTime.Now;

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

            // The sale always sends processing code 000000 instead of the context's
            // ProcessingCode.
            transactionBankMessageReq.Fields.Add(3, "000000");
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
            transactionBankMessageReq.Fields.Add(24, _ConfigurationAgentSettings.InternationalID);
            // The retrieval reference is the last digit of the year, then the day of the year,
            // in three digits, padded with zeros and followed by the ticket number, for 12 characters
            // in total. For example, on day 45 of 2024 with ticket 123, "4" + "045" is padded to
            // "404500000" and then "123" is appended, giving "404500000123".
            var refnum = localDate.ToString("%y");
            refnum = refnum[1] + localDate.DayOfYear.ToString("000");
            // When the ticket has more than eight digits, the prefix is already longer than the pad
            // width, and the reference exceeds 12 characters.
            refnum = refnum.PadRight((12 - pTransactionContext.NoTicket.ToString().Length), '0');
            // The same string is saved later as ReversalRRN, so a follow-up reversal sends this
            // exact value in field 37.
            transactionBankMessageReq.Fields.Add(37, refnum + pTransactionContext.NoTicket);

            if (pTransactionCommandResult != null && !String.IsNullOrEmpty(pTransactionCommandResult.PinpadSerialNumber))
            {
                // Field 41 takes the last eight characters of the pinpad serial, as the reversal
                // does.
                transactionBankMessageReq.Fields.Add(41, pTransactionCommandResult.PinpadSerialNumber.Substring(pTransactionCommandResult.PinpadSerialNumber.Length - 8));
            }
            // The agent check runs after the fields above are filled but before any network
            // activity. The early result carries 107 and the copied ticket.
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

            if (_ConfigurationAgentSettings.Operdaor != null)
            {
                // The operator is padded to four digits without truncation, so "7" gives "0007".
                // With no operator configured, the field is 0000.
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
            // Field 54 is sent only when the additional amount is nonzero.
            if (pTransactionContext.AdditionalAmount != 0M)
            {
                transactionBankMessageReq.Fields.Add(54, pTransactionContext.AdditionalAmount);
            }

            if (pTransactionCommandResult.EMVTags != null)
            {
                // The raw EMV data goes to field 55 unchanged. It is then parsed only to copy two
                // tag values onto the receipt.
                transactionBankMessageReq.Fields.Add(55, pTransactionCommandResult.EMVTags);

                EMVParser emvParser = new EMVParser(pTransactionCommandResult.EMVTags);
                Dictionary<string, TagEMV> allTagEmv = emvParser.getTagsEMV();

                TagEMV tagEMVApp;
                if (allTagEmv.ContainsKey("9F26") && allTagEmv["9F26"] != null)
                {
                    tagEMVApp = allTagEmv["9F26"];
                    // Ticket.Add throws if the copied ticket already holds an ARQC or AID entry.
                    transactionBankResult.Ticket.Add("ARQC", tagEMVApp.getDatos());
                }

                if (allTagEmv.ContainsKey("8400") && allTagEmv["8400"] != null)
                {
                    tagEMVApp = allTagEmv["8400"];
                    transactionBankResult.Ticket.Add("AID", tagEMVApp.getDatos());
                }
            }

            if (pTransactionCommandResult.EncryptionBlock != null)
            {
                string strEncryptionBlock = pTransactionCommandResult.EncryptionBlock.Hex2Ascii();
                // Field 63 joins the key serial number and the Hex2Ascii form of the encryption
                // block, with no separator.
                transactionBankMessageReq.Fields.Add(63, String.Format("{0}{1}", pTransactionCommandResult.KeySerialNumber, strEncryptionBlock));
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
                // The reversal time and reference are stored before the exception leaves. A caller
                // that catches the timeout can then reverse this sale with the same values.
                pTransactionContext.ReversalDateTime = localDate;
                pTransactionContext.ReversalRRN = refnum + pTransactionContext.NoTicket;
                // The code 109 goes on the context because the method exits by exception without
                // returning a result.
                pTransactionContext.ResponseCode = "109";
                throw new SocketTimeoutException(anException.Message);
            }

            socket_cliente.Disconnect();

            if (transactionBankMessageRes.Fields.Contains(38) && transactionBankMessageRes.Fields[38].Value != null)
            {
                transactionBankResult.AuthorizationNumber = transactionBankMessageRes.Fields[38].Value.ToString();
            }
            if (transactionBankMessageRes.Fields.Contains(39) && transactionBankMessageRes.Fields[39].Value != null)
            {
                transactionBankResult.ResponseCode = transactionBankMessageRes.Fields[39].Value.ToString();
            }
            if (transactionBankMessageRes.Fields.Contains(56) && transactionBankMessageRes.Fields[56].Value != null)
            {
                // The raw field 56 is stored first, and Field56ADQ then works from the result. Its
                // return value replaces the result.
                transactionBankResult.OriginalDataElemet = transactionBankMessageRes.Fields[56].Value.ToString();
                transactionBankResult = TALVITRO.TransactionLibrary.Helpers.FieldsParser.Field56ADQ(transactionBankResult);
            }
            if (transactionBankMessageRes.Fields.Contains(62) && transactionBankMessageRes.Fields[62].Value != null)
            {
                string[] sepField62 = transactionBankMessageRes.Fields[62].Value.ToString().Split('|');
                transactionBankResult = TALVITRO.TransactionLibrary.Helpers.FieldsParser.Field62ADQ(transactionBankResult, sepField62);
            }
            if (transactionBankMessageRes.Fields.Contains(63) && transactionBankMessageRes.Fields[63].Value != null)
            {
                // Field 63 of the reply is read as text, converted with Ascii2Hex and parsed as
                // EMV data. Only three tags are kept, rebuilt as byte-level tag, length, value
                // entries in the order 91, 71, 72.
                EMVParser emvParser = new EMVParser(transactionBankMessageRes.Fields[63].Value.ToString().Ascii2Hex());
                Dictionary<string, TagEMV> allTagEmv = emvParser.getTagsEMV();
                List<byte> paymentData = new List<byte>();
                TagEMV tagEMVPayment;
                if (allTagEmv.ContainsKey("9100") && allTagEmv["9100"] != null)
                {
                    tagEMVPayment = allTagEmv["9100"];
                    paymentData.Add(0x91);
                    // The length byte is half the character count of the tag's data, at two
                    // characters per byte. For example, data of A1B2C3D4 gives 0x91, then 0x04,
                    // then four data bytes.
                    paymentData.Add((byte)(tagEMVPayment.getDatos().Length / 2));
                    paymentData.AddRange(tagEMVPayment.getDatos().Ascii2Hex());
                }
                if (allTagEmv.ContainsKey("7100") && allTagEmv["7100"] != null)
                {
                    tagEMVPayment = allTagEmv["7100"];
                    paymentData.Add(0x71);
                    paymentData.Add((byte)(tagEMVPayment.getDatos().Length / 2));
                    paymentData.AddRange(tagEMVPayment.getDatos().Ascii2Hex());
                }
                if (allTagEmv.ContainsKey("7200") && allTagEmv["7200"] != null)
                {
                    tagEMVPayment = allTagEmv["7200"];
                    paymentData.Add(0x72);
                    paymentData.Add((byte)(tagEMVPayment.getDatos().Length / 2));
                    paymentData.AddRange(tagEMVPayment.getDatos().Ascii2Hex());
                }
                // This sets EMVTags on the result. If field 63 holds none of the three tags, the
                // array is empty.
                transactionBankResult.EMVTags = paymentData.ToArray();
            }
            if (pTransactionContext.Amount != 0M)
            {
                // Amounts are formatted as currency in the current culture. A zero amount or a
                // zero tip adds no ticket line.
                transactionBankResult.Ticket.Add("Monto", pTransactionContext.Amount.ToString("C"));
            }
            if (pTransactionContext.AdditionalAmount != 0M)
            {
                transactionBankResult.Ticket.Add("Propina", pTransactionContext.AdditionalAmount.ToString("C"));
            }

            if (pTransactionCommandResult != null)
            {
                // The receipt reference is the STAN from the command result.
                transactionBankResult.Ticket.Add("Ref", pTransactionCommandResult.STAN.ToString());
            }
            transactionBankResult.IsEMVTransaction = pTransactionCommandResult.IsEMVTransaction;
            transactionBankResult.IsBankCard = pTransactionCommandResult.IsBankCard;

            // On success, the sale time and reference are stored here as well, matching what the
            // catch block stores on failure.
            pTransactionContext.ReversalDateTime = localDate;
            pTransactionContext.ReversalRRN = refnum + pTransactionContext.NoTicket;
            return transactionBankResult;
        }

        public void Dispose()
        {
        }
    }
}
