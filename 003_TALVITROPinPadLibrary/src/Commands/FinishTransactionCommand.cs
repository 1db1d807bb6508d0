/*
 * Completes an EMV transaction on the pinpad (command 0x02, 0x02) by sending the host's response
 * code, authorization number and optional EMV tags. It then reads back the status, serial number,
 * transaction status and cardholder verification result. SetTransactionResult must supply the host
 * result first; non-EMV results pass straight through without talking to the pinpad. The
 * verification result decides which signature entries go into the context's Ticket dictionary. For
 * ADQ_REPAYMENT, any status other than Ac2_TcSuccess raises FinishTransactionException, and a
 * missing reply yields code "102" on both the result and the context.
 */
using System;
using System.Collections.Generic;

using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;
using TALVITRO.PinPadLibrary.Exceptions;

namespace TALVITRO.PinPadLibrary.Commands
{
    public class FinishTransactionCommand : IPinPadCommand
    {
        private Transport _Transport;
        /// <summary>
        /// Host result supplied by SetTransactionResult; Execute dereferences it on its first line,
        /// so it must be set beforehand.
        /// </summary>
        private TransactionResult _TransactionResult;

        private const byte PINPAD_TIMEOUT = 0x01;
        /// <summary>
        /// Tag IDs 0x01 and 0x10 to 0x12 are request tags; 0x50, 0x51, 0x61 and 0x63 are read from
        /// the reply.
        /// </summary>
        private const byte RESPONSE_CODE = 0x10;
        private const byte AUTORIZATION_NUMBER = 0x11;
        private const byte EMV_TLV_TAGS = 0x12;
        private const byte COMMAND_STATUS = 0x50;
        private const byte PINPAD_SERIALNUMBER = 0x51;
        private const byte TRANSACTION_STATUS = 0x61;
        private const byte OUT_EMV_CVMRESULT = 0x63;

        /// <summary>
        /// These are the numbers the pinpad reports in tag 0x63 as decimal text. Execute casts the
        /// parsed number to this enum, so undefined numbers still reach the switch's default
        /// branch.
        /// </summary>
        private enum CvmResultType
        {
            CvmResultTp_Fail = 0x00,
            CvmResultTp_OfflinePlainTextPin = 0x01,
            CvmResultTp_OnlinePinEnciphered = 0x02,
            CvmResultTp_OfflinePlainTextAndSignature = 0x03,
            CvmResultTp_OfflineEncipheredPin = 0x04,
            CvmResultTp_OfflineEncipheredPinAndSignature = 0x05,
            CvmResultTp_Signature = 0x1E,
            CvmResultTp_NoRequired = 0x1F
        }

        /// <summary>
        /// Values of the reply's transaction status tag; only Ac2_TcSuccess is tested, through its
        /// decimal text "2".
        /// </summary>
        private enum SecondAcState
        {
            Ac2_Fail = 0x00,
            Ac2_NotIsRequirement = 0x01,
            Ac2_TcSuccess = 0x02,
            Ac2_Reverse = 0x03,
            Ac2_AccDeclined = 0x04
        }

        public FinishTransactionCommand(Transport pTransport)
        {
            _Transport = pTransport;
        }

        public TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext)
        {
            // A non-EMV transaction gets no second pinpad exchange, so the host result is returned
            // unchanged.
            if (!_TransactionResult.IsEMVTransaction)
            {
                return _TransactionResult;
            }

            var lCommand = new PinPadCommand(new byte[] { 0x02, 0x02 });

            var buffer = new List<byte>();
            lCommand.AddData(PINPAD_TIMEOUT, new byte[] { (byte)(pConfigurationAgentSettings.PinpadTimeOut / 256), (byte)(pConfigurationAgentSettings.PinpadTimeOut % 256) });
            // Both values are required here. The check runs before anything is sent, so an empty
            // value leaves the pinpad untouched.
            if (String.IsNullOrEmpty(_TransactionResult.ResponseCode) || String.IsNullOrEmpty(_TransactionResult.AuthorizationNumber))
            {
                if (Transport.Logger != null) Transport.Logger.LogError("FinishTransactionCommand: Response Code or AuthorizationNumber is empty");
                throw new FinishTransactionException("Response Code or AuthorizationNumber Code is empty");
            }

            lCommand.AddData(RESPONSE_CODE, _TransactionResult.ResponseCode.GetBytes());
            lCommand.AddData(AUTORIZATION_NUMBER, _TransactionResult.AuthorizationNumber.GetBytes());

            // EMV tags are optional; when they are absent, the tag is left out of the frame
            // entirely.
            if (_TransactionResult.EMVTags != null)
            {
                lCommand.AddData(EMV_TLV_TAGS, _TransactionResult.EMVTags);
            }

            if (Transport.Logger != null) Transport.Logger.LogInfo(string.Format("Ejecutando {0}.", GetType().Name));
            var lCommandResponse = _Transport.SendAndReceiveCommand(lCommand, pConfigurationAgentSettings.PinpadTimeOut);

            // "102" marks that no reply was parsed: the port could not be opened, no ACK came, the
            // read timed out empty, or the reply was under 11 bytes.
            if (lCommandResponse == null)   //o mal cableado.
            {
                pTransactionContext.ResponseCode = "102"; //No response.
                return new TransactionResult() { CodeResult = "102" };
            }
            var result = new TransactionResult();
            // The Ticket is created on demand so that the switch below can add entries to it.
            if(pTransactionContext.Ticket == null)
            {
                pTransactionContext.Ticket = new Dictionary<string, string>();
            }
            try
            {
                result.CodeResult = lCommandResponse.GetStringTag(COMMAND_STATUS);
                result.PinpadSerialNumber = lCommandResponse.GetStringTag(PINPAD_SERIALNUMBER);
                result.TransactionStatus = lCommandResponse.GetStringTag(TRANSACTION_STATUS);
                result.STAN = _Transport.CommandCounter;

                // GetStringTag returns an empty string for a missing tag, and Convert.ToInt32
                // rejects that with FormatException, which the catch below turns into
                // FinishTransactionException. For example, the text "2" casts to
                // CvmResultTp_OnlinePinEnciphered.
                var lCvmResultTp = (CvmResultType)Convert.ToInt32(lCommandResponse.GetStringTag(OUT_EMV_CVMRESULT));
                // Fail, NoRequired and any undefined number fall to the default branch, which adds
                // only the "Firma Requerida" entry.
                switch (lCvmResultTp)
                {
                    case CvmResultType.CvmResultTp_OfflinePlainTextPin:
                    case CvmResultType.CvmResultTp_OnlinePinEnciphered:
                    case CvmResultType.CvmResultTp_OfflineEncipheredPin:
                        pTransactionContext.Ticket.Add("Autenticación", "Autorizada Mediante Firma Electronica");
                        pTransactionContext.Ticket.Add("Firma Requerida", "False");
                        break;
                    // Methods that combine a PIN with a signature set "Firma Requerida" to "True".
                    case CvmResultType.CvmResultTp_OfflinePlainTextAndSignature:
                    case CvmResultType.CvmResultTp_OfflineEncipheredPinAndSignature:
                        pTransactionContext.Ticket.Add("Autenticación", "Autorizada Mediante Firma Electronica");
                        pTransactionContext.Ticket.Add("Firma Requerida", "True");
                        break;
                    case CvmResultType.CvmResultTp_Signature:
                    default:
                        pTransactionContext.Ticket.Add("Firma Requerida", "True");
                        break;
                }
            }
            catch
            {
                // Any failure while reading the tags or filling the ticket is reported as one
                // generic FinishTransactionException, and the original exception is dropped. This
                // includes Ticket.Add throwing on a key that is already present.
                if (Transport.Logger != null) Transport.Logger.LogError("Finish Trx Error.");
                throw new FinishTransactionException("Finish Trx Error.");
            }
            // Only repayments are checked here. TransactionStatus is never null, because a missing
            // tag comes back as an empty string, which simply fails the comparison with "2".
            if (pTransactionContext.TransactionID == AbstractTransactionContext.TransactionType.ADQ_REPAYMENT && !result.TransactionStatus.Equals(Convert.ToString((byte)SecondAcState.Ac2_TcSuccess)))
            {
                if(Transport.Logger != null) Transport.Logger.LogError("Trx not approved.");
                throw new FinishTransactionException("Trx not approved.");
            }
            if (Transport.Logger != null) Transport.Logger.LogInfo(string.Format("{0} consluido, con estatus {1}", GetType().Name, result.CodeResult));
            return result;
        }

        /// <summary>
        /// Stores the host result that Execute reads; call this before Execute.
        /// </summary>
        public void SetTransactionResult(TransactionResult pTransactionResult)
        {
            _TransactionResult = pTransactionResult;
        }
    }
}
