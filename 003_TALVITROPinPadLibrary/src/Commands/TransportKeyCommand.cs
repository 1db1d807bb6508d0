/*
 * Requests a transport key from the pin pad and returns it with its check value, key serial number
 * and an information code. Execute sends command 0x01 0x03 with a timeout and defaults a
 * non-positive timeout to 1500 first. A null reply gives code "102"; otherwise all tags are read
 * inside a try block without testing the status first. Any read failure returns null.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;


namespace TALVITRO.PinPadLibrary.Commands
{
    public class TransportKeyCommand: IPinPadCommand
    {
        /// <summary>
        /// Reply tags 82 to 85 are numbered differently here than in the card-reading commands.
        /// </summary>
        private const byte PINPAD_TIMEOUT = 0x1;
        private const byte COMMAND_STATUS = 80;
        private const byte PINPAD_SERIALNUMBER = 81;
        private const byte TRANSPORT_KEY = 82;
        private const byte KCV_TRANSPORT_KEY = 83;
        private const byte KEYSERIALNUMBER = 84;
        private const byte NETWORKMANAGERCODE = 85;

        private Transport _Transport;

        /// <summary>
        /// TransportKeyCommand constructor
        /// </summary>
        public TransportKeyCommand(Transport pTransport)
        {
            this._Transport = pTransport;

        }

        public TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext)
        {
            PinPadCommand _pinPadCommand = new PinPadCommand(new byte[2] { 0x01, 0x03 });

            // A timeout of zero or less is replaced by 1500 in the settings object itself, then
            // encoded as {5, 220} since 1500 / 256 = 5 and 1500 % 256 = 220.
            if (pConfigurationAgentSettings.PinpadTimeOut <= 0)
                pConfigurationAgentSettings.PinpadTimeOut = 1500;

            //add timeout
            _pinPadCommand.AddData(PINPAD_TIMEOUT,
                                         new byte[2]
                                                    { 
                                                       (byte)(pConfigurationAgentSettings.PinpadTimeOut / 256),                                                           
                                                       (byte)(pConfigurationAgentSettings.PinpadTimeOut % 256)
                                                    }
                                        );

            if (Transport.Logger != null)
                Transport.Logger.LogInfo(string.Format("Ejecutando {0}.", this.GetType().Name));

            // The possibly defaulted timeout also bounds the transport's wait.
            CommandResponse _CommandResponse = _Transport.SendAndReceiveCommand(_pinPadCommand, pConfigurationAgentSettings.PinpadTimeOut);
            if (_CommandResponse == null)
            {
                // A missing reply sets "102" on the context and returns a result with no key data.
                pTransactionContext.ResponseCode = "102";
                return new TransactionResult { CodeResult = "102" };
            }

            TransactionResult _TransactionResult = new TransactionResult();

            try
            {
                // No status check follows, so key fields are read even when the pad reports a
                // failure code.
                _TransactionResult.CodeResult = _CommandResponse.GetStringTag(COMMAND_STATUS);
                _TransactionResult.PinpadSerialNumber = _CommandResponse.GetStringTag(PINPAD_SERIALNUMBER);
                // The key and its check value are kept as raw bytes, while the key serial number
                // is converted with Hex2Ascii.
                _TransactionResult.TransportKey = _CommandResponse.GetByteArrayTag(TRANSPORT_KEY);
                _TransactionResult.KCVTransportKey = _CommandResponse.GetByteArrayTag(KCV_TRANSPORT_KEY);
                _TransactionResult.KeySerialNumber = _CommandResponse.GetByteArrayTag(KEYSERIALNUMBER).Hex2Ascii();
                // The tag named NETWORKMANAGERCODE is stored as InformationCode.
                _TransactionResult.InformationCode = _CommandResponse.GetStringTag(NETWORKMANAGERCODE);
                _TransactionResult.STAN = _Transport.CommandCounter;
            }
            catch
            {
                // The error log reuses the completion text and includes whatever CodeResult was
                // read before the exception.
                if (Transport.Logger != null)
                    Transport.Logger.LogError(string.Format("{0} concluido, con estatus {1}", this.GetType().Name, _TransactionResult.CodeResult));
                return null;
            }

            if (Transport.Logger != null)
                Transport.Logger.LogInfo(string.Format("{0} concluido, con estatus {1}", this.GetType().Name, _TransactionResult.CodeResult));

            return _TransactionResult;
        }

        public void SetTransactionResult(TransactionResult pTransactionResult)
        {
        }
    }
}
