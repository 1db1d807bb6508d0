/*
 * Runs the pin pad's card selection with command 0x02 0x05 and the agent number, and maps the
 * reply into a TransactionResult with a ticket. A null reply gives code "102". Otherwise, inside a
 * try block, the status must be the exact text "00" before any card data is read. Non-bank cards
 * get track 2, a SKU and two ticket lines. Bank cards keep only the common fields. Any exception
 * yields null.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;
using System.Collections.Generic;


namespace TALVITRO.PinPadLibrary.Commands
{
    /// <summary>
    /// Same reply layout as TALVITROPaymentMethodsCommand but sends command 0x02 0x05. Amounts are
    /// not sent.
    /// </summary>
    internal class TALVITRONoPaymentMethodsCommands: IPinPadCommand
    {
        /// <summary>
        /// Of these request tags only PINPAD_TIMEOUT and AGENTE are added below.
        /// </summary>
        private const byte PINPAD_TIMEOUT = 0x1;
        private const byte AMOUNT = 0x2;
        private const byte ADDITIONAL_AMOUNT = 0x3;
        private const byte AGENTE = 0x4;
        private const byte COMMAND_STATUS = 80;
        private const byte PINPAD_SERIALNUMBER = 81;
        private const byte PRIMARYACCOUNTNUMBER = 82;
        private const byte CARDHOLDERNAME = 83;
        private const byte POSENTRYMODE = 84;
        private const byte TRACK_2_TALVITRO = 85;
        private const byte EMV_TAGS_LIST = 86;
        private const byte KEYSERIALNUMBER = 87;
        private const byte CRYPTOBLOCK = 88;
        private const byte CARD_TYPE = 89;
        private const byte SKU_PTHCARDS = 96;
        private const byte IS_EMV = 98;

        private Transport _Transport;

        /// <summary>
        /// TALVITRONoPaymentMethodsCommands constructor
        /// </summary>
        public TALVITRONoPaymentMethodsCommands(Transport pTransport)
        {
            this._Transport = pTransport;

        }

        /// <summary>
        /// SelectPaymentMethod
        /// </summary>
        public TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext)
        {               
                // The timeout is encoded as two bytes, high byte first: 2000 gives {7, 208} since
                // 2000 / 256 = 7 and 2000 % 256 = 208.
                PinPadCommand _pinPadCommand = new PinPadCommand(new byte[2] { 0x02, 0x05 });

                //add timeout
                _pinPadCommand.AddData(PINPAD_TIMEOUT,
                                            new byte[2]
                                                        { 
                                                            (byte)(pConfigurationAgentSettings.PinpadTimeOut / 256),                                                           
                                                            (byte)(pConfigurationAgentSettings.PinpadTimeOut % 256)
                                                        }
                                            );
                // The agent number is the only request data besides the timeout.
                _pinPadCommand.AddData(AGENTE, pConfigurationAgentSettings.NoAgente);

                if (Transport.Logger != null)
                    Transport.Logger.LogInfo(string.Format("Ejecutando {0}.", this.GetType().Name));

                CommandResponse _CommandResponse = _Transport.SendAndReceiveCommand(_pinPadCommand, pConfigurationAgentSettings.PinpadTimeOut);
                if (_CommandResponse == null)
                {
                    // The failure code is written to the caller's context as well as returned.
                    pTransactionContext.ResponseCode = "102";
                    return new TransactionResult { CodeResult = "102" };
                }

                TransactionResult _TransactionResult = new TransactionResult();
                // The ticket exists before the try block, so early returns and non-null results
                // carry an empty or filled dictionary.
                _TransactionResult.Ticket = new Dictionary<string, string>();
                try
                {
                    // The card type is read before the status check, so even a failed result
                    // reports IsBankCard.
                    _TransactionResult.IsBankCard = _CommandResponse.GetBooleanTag(CARD_TYPE);                    
                    _TransactionResult.CodeResult = _CommandResponse.GetStringTag(COMMAND_STATUS);

                    // The status check compares text exactly. Any other code, including "0",
                    // returns with only IsBankCard and CodeResult set, and STAN and the serial
                    // number left unset.
                    if (_TransactionResult.CodeResult != "00")
                        return _TransactionResult;
                                       
                    // These common fields are filled only after a "00" status and are shared by
                    // both card types.
                    _TransactionResult.PinpadSerialNumber = _CommandResponse.GetStringTag(PINPAD_SERIALNUMBER);
                    _TransactionResult.PrimaryAccountNumber = _CommandResponse.GetStringTag(PRIMARYACCOUNTNUMBER);
                    _TransactionResult.CardHolderName = _CommandResponse.GetStringTag(CARDHOLDERNAME);
                    _TransactionResult.POSEntryMode = _CommandResponse.GetIntegerTag(POSENTRYMODE);
                    _TransactionResult.STAN = _Transport.CommandCounter;

                    // Bank cards skip this block, so their ticket stays empty and no key or EMV
                    // data is read.
                    if (!_TransactionResult.IsBankCard)
                    {
                        _TransactionResult.Track2 = _CommandResponse.GetByteArrayTag(TRACK_2_TALVITRO);
                        _TransactionResult.SkuMedioDePago = _CommandResponse.GetStringTag(SKU_PTHCARDS);

                        // The PAN is read again from its tag; no emptiness check precedes the
                        // masking.
                        string _PrimaryAccountNumber = _CommandResponse.GetStringTag(PRIMARYACCOUNTNUMBER);
                         // The last four characters are padded left to eight with '*', e.g.
                         // "6011000990139424" becomes "****9424". A PAN shorter than four
                         // characters makes Substring throw, and the catch returns null.
                         _TransactionResult.Ticket.Add("PAN", _PrimaryAccountNumber.Substring(_PrimaryAccountNumber.Length - 4, 4).PadLeft(8, '*'));
                        _TransactionResult.Ticket.Add("Tarjetahabiente", _CommandResponse.GetStringTag(CARDHOLDERNAME));
                    }
                }
                catch
                {
                    // Exceptions from any tag read or the ticket step are logged and turned into a
                    // null result.
                    if (Transport.Logger != null)
                        Transport.Logger.LogError(string.Format(" Error en {0}", this.GetType().Name));
                    return null;
                }
               
                // The completion log is reached only when the try block finished without returning
                // early.
                if (Transport.Logger != null)
                    Transport.Logger.LogInfo(string.Format("{0} concluido, con estatus {1}", this.GetType().Name, _TransactionResult.CodeResult));

                return _TransactionResult;           
        }
     
        public void SetTransactionResult(TransactionResult pTransactionResult)
        {
        }
    }
}
