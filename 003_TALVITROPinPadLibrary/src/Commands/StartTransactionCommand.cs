/*
 * Starts a card read on the pin pad and builds a TransactionResult with card data and ticket
 * lines. Execute sends command 0x02 0x01 with timeout, amount, additional amount and agent number,
 * then waits on the shared Transport. A null reply returns code "102". Otherwise the reply is read
 * inside a try block. A nonzero status returns early; a non-bank card yields track 2 and a SKU,
 * and a bank card yields key serial, crypto block and EMV data. Any exception while reading
 * returns null instead.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;
using System.Collections.Generic;

namespace TALVITRO.PinPadLibrary.Commands
{
    /// <summary>
    /// Executa la lectura de lector de tarjetas
    /// </summary>
    public class StartTransactionCommand: IPinPadCommand
    {
        /// <summary>
        /// Request tags are 1 to 4; reply tags start at 80, and tag 96 and tag 98 lie outside the
        /// 80–89 run.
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
        /// StartTransactionCommand constructor
        /// </summary>
        public StartTransactionCommand(Transport pTransport)
        {
            this._Transport = pTransport;
        }

        public TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext)
        {               
                PinPadCommand _pinPadCommand = new PinPadCommand(new byte[2] { 0x02, 0x01 });

                //add timeout
                _pinPadCommand.AddData(PINPAD_TIMEOUT,
                                            new byte[2]
                                                        { 
                                                           (byte)(pConfigurationAgentSettings.PinpadTimeOut / 256),                                                           
                                                           (byte)(pConfigurationAgentSettings.PinpadTimeOut % 256)
                                                        }
                                            );

                // Amounts are sent in hundredths as ints: 12.34 becomes 1234, and the cast drops
                // anything below a hundredth.
                _pinPadCommand.AddData(AMOUNT, (int)(pTransactionContext.Amount * 100));
                _pinPadCommand.AddData(ADDITIONAL_AMOUNT, (int)(pTransactionContext.AdditionalAmount * 100));
                // The agent number comes from the settings, not from the transaction context.
                _pinPadCommand.AddData(AGENTE, pConfigurationAgentSettings.NoAgente);

                if (Transport.Logger != null)
                    Transport.Logger.LogInfo(string.Format("Ejecutando {0}.", this.GetType().Name));

                // The configured timeout also bounds the transport's wait for the reply.
                CommandResponse _CommandResponse = _Transport.SendAndReceiveCommand(_pinPadCommand, pConfigurationAgentSettings.PinpadTimeOut);
                // A missing reply is reported as "102" on the context and on a result that has no
                // Ticket.
                if (_CommandResponse == null)
                {
                    pTransactionContext.ResponseCode = "102";
                    return new TransactionResult { CodeResult = "102" };
                }

                TransactionResult _TransactionResult = new TransactionResult();
                // The Ticket is created before the try block, so every result built past this
                // point has a non-null, possibly empty dictionary.
                _TransactionResult.Ticket = new Dictionary<string, string>();
                try
                {
                    // The card type is read first because it decides which branch below fills the
                    // card fields.
                    _TransactionResult.IsBankCard = _CommandResponse.GetBooleanTag(CARD_TYPE);
                    
                    _TransactionResult.CodeResult = _CommandResponse.GetStringTag(COMMAND_STATUS);
                    // Tag 80 is read twice, as text for CodeResult and as an integer for the
                    // branch test, so "00" and "0" both count as success here.
                    int status = _CommandResponse.GetIntegerTag(COMMAND_STATUS);
                    _TransactionResult.PinpadSerialNumber = _CommandResponse.GetStringTag(PINPAD_SERIALNUMBER);
                    _TransactionResult.PrimaryAccountNumber = _CommandResponse.GetStringTag(PRIMARYACCOUNTNUMBER);
                    _TransactionResult.CardHolderName = _CommandResponse.GetStringTag(CARDHOLDERNAME);
                    _TransactionResult.POSEntryMode = _CommandResponse.GetIntegerTag(POSENTRYMODE);
                    _TransactionResult.STAN = _Transport.CommandCounter;

                    // On a nonzero status the result keeps the card type, status, serial, PAN,
                    // name, entry mode and STAN, but no card data or ticket lines.
                    if (status != 0)
                        return _TransactionResult;

                    if (!_TransactionResult.IsBankCard)
                    {
                        _TransactionResult.Track2 = _CommandResponse.GetByteArrayTag(TRACK_2_TALVITRO);
                        _TransactionResult.SkuMedioDePago = _CommandResponse.GetStringTag(SKU_PTHCARDS);
                        string _PrimaryAccountNumber = _CommandResponse.GetStringTag(PRIMARYACCOUNTNUMBER);
                        // The mask step needs at least four characters; a shorter non-empty PAN
                        // makes Substring throw, and the catch turns that into null.
                        if (!string.IsNullOrEmpty( _PrimaryAccountNumber))
                        { 
                            // Keeps the last four digits and pads to eight with '*':
                            // "4111111111111111" becomes "****1111".
                            _TransactionResult.Ticket.Add("PAN", _PrimaryAccountNumber.Substring(_PrimaryAccountNumber.Length - 4, 4).PadLeft(8, '*'));
                        }
                        _TransactionResult.Ticket.Add("Tarjetahabiente", _CommandResponse.GetStringTag(CARDHOLDERNAME));
                        // Only non-bank cards mark a signature as required on the ticket.
                        _TransactionResult.Ticket.Add("Firma Requerida", "True");
                    }
                    else
                    {                     

                        // Bank cards return key serial, crypto block and EMV tags, and the ticket
                        // gets the PAN masked but for its last four digits.
                        _TransactionResult.KeySerialNumber = _CommandResponse.GetByteArrayTag(KEYSERIALNUMBER).Hex2Ascii();
                        // EncryptionBlock and EMVTags are kept as raw bytes, while the key serial
                        // above is converted with Hex2Ascii.
                        _TransactionResult.EncryptionBlock = _CommandResponse.GetByteArrayTag(CRYPTOBLOCK);
                        _TransactionResult.EMVTags = _CommandResponse.GetByteArrayTag(EMV_TAGS_LIST);
                        _TransactionResult.IsEMVTransaction = _CommandResponse.GetBooleanTag(IS_EMV);

                        // The bank branch masks the PAN already stored in the result instead of
                        // reading the tag again.
                        if (!string.IsNullOrEmpty(_TransactionResult.PrimaryAccountNumber))
                            _TransactionResult.Ticket.Add("PAN", _TransactionResult.PrimaryAccountNumber.Substring(_TransactionResult.PrimaryAccountNumber.Length - 4, 4).PadLeft(8, '*'));
                        _TransactionResult.Ticket.Add("Tarjetahabiente", _CommandResponse.GetStringTag(CARDHOLDERNAME));
                    }
                    
                }
                catch
                {
                    // Any exception in the tag reads or ticket building yields null, which differs
                    // from the "102" result for a missing reply.
                    if (Transport.Logger != null)
                        Transport.Logger.LogError(string.Format(" Error en {0}", this.GetType().Name));
                    return null;
                }
               
                // The completion log runs only on a success path that reached the end of the try
                // block.
                if (Transport.Logger != null)
                    Transport.Logger.LogInfo(string.Format("{0} consluido, con estatus {1}", this.GetType().Name, _TransactionResult.CodeResult));

                return _TransactionResult;           
        }

        public void SetTransactionResult(TransactionResult pTransactionResult)
        {
        }
    }
}
