/*
 * Asks the pin pad for its key reading and maps the reply into a TransactionResult. Execute sends
 * command bytes 0x90 0x03 with a timeout over the shared Transport. From the reply it copies the
 * status, the serial number and the tag 84 value. A missing reply yields code "102" on both the
 * context and the result.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;


namespace TALVITRO.PinPadLibrary.Commands
{
    public class KeyReadingCommand: IPinPadCommand
    {
        /// <summary>
        /// Request tag 1 carries the timeout; tags 80, 81 and 84 are only read from the reply,
        /// never sent.
        /// </summary>
        private const byte PINPAD_TIMEOUT = 0x1;
        private const byte COMMAND_STATUS = 80;
        private const byte PINPAD_SERIALNUMBER = 81;
        private const byte PINPAD_KEYID = 84;

        private Transport _Transport;


        public KeyReadingCommand(Transport pTransport)
        {
            this._Transport = pTransport;       
        }

        public TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext)
        {
            PinPadCommand _pinPadCommand = new PinPadCommand(new byte[2] { 0x90, 0x03 });

            // The timeout travels as two bytes, high byte first: 1500 gives 1500 / 256 = 5 and
            // 1500 % 256 = 220, so {0x05, 0xDC}. Only values from 0 to 65535 fit the two casts
            // unchanged.
            _pinPadCommand.AddData(PINPAD_TIMEOUT,
                                         new byte[2]
                                                        { 
                                                           (byte)(pConfigurationAgentSettings.PinpadTimeOut / 256),                                                           
                                                           (byte)(pConfigurationAgentSettings.PinpadTimeOut % 256)
                                                        }
                                        );

            if (Transport.Logger != null)
                Transport.Logger.LogInfo(string.Format("Ejecutando {0}.", this.GetType().Name));

            // The configured timeout is used twice: as the request tag and as the wait handed to
            // the transport.
            CommandResponse _CommandResponse = _Transport.SendAndReceiveCommand(_pinPadCommand, pConfigurationAgentSettings.PinpadTimeOut);
            // A null reply writes "102" into the context as well as into a result that has no
            // other field set.
            if (_CommandResponse == null)
            {
                pTransactionContext.ResponseCode = "102";
                return new TransactionResult { CodeResult = "102" };
            }


            TransactionResult _TransactionResult = new TransactionResult();
            _TransactionResult.CodeResult = _CommandResponse.GetStringTag(COMMAND_STATUS);
            _TransactionResult.PinpadSerialNumber = _CommandResponse.GetStringTag(PINPAD_SERIALNUMBER);
            // The tag 84 value is stored in PrimaryAccountNumber. There is no try/catch here, so a
            // throwing tag read leaves Execute as an exception rather than a null result.
            _TransactionResult.PrimaryAccountNumber = _CommandResponse.GetStringTag(PINPAD_KEYID);
            // STAN is read from the transport's counter after the exchange has finished.
            _TransactionResult.STAN = _Transport.CommandCounter;

            if (Transport.Logger != null)
                Transport.Logger.LogInfo(string.Format("{0} consluido, con estatus {1}", this.GetType().Name, _TransactionResult.CodeResult));

            return _TransactionResult;
        }

        public void SetTransactionResult(TransactionResult pTransactionResult)
        {
        }
    }
}
