/*
 * Shows a message on the pin pad and returns the pad's status and serial number. Execute sends
 * command 0x90 0x01 carrying two tags, the timeout and then the context's Message, and waits on
 * the shared Transport. A null reply sets "102" on the context and the result. Otherwise tags 80
 * and 81 are copied without checking the status.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.PinPadLibrary.Commands
{
    public class ShowMessageCommand: IPinPadCommand
    {
        private const byte PINPAD_TIMEOUT = 0x1;
        /// <summary>
        /// Request tag for the text to display; the pad's reply is read through tags 80 and 81.
        /// </summary>
        private const byte MESSGE = 0x2;
        private const byte COMMAND_STATUS = 80;
        private const byte PINPAD_SERIALNUMBER = 81;

        private Transport _Transport;


        public ShowMessageCommand(Transport pTransport)
        {
            this._Transport = pTransport;       
        }

        public TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext)
        {
            PinPadCommand _pinPadCommand = new PinPadCommand(new byte[2] { 0x90, 0x01 });

            // Tag 1 holds the timeout high byte first, for example 600 as {0x02, 0x58} because 600
            // / 256 = 2 and 600 % 256 = 88.
            _pinPadCommand.AddData(PINPAD_TIMEOUT,
                                         new byte[2]
                                                        { 
                                                           (byte)(pConfigurationAgentSettings.PinpadTimeOut / 256),                                                           
                                                           (byte)(pConfigurationAgentSettings.PinpadTimeOut % 256)
                                                        }
                                        );

            // The message comes from the transaction context, not from the settings, and is added
            // after the timeout tag.
            _pinPadCommand.AddData(MESSGE, pTransactionContext.Message);               

            if (Transport.Logger != null)
                Transport.Logger.LogInfo(string.Format("Ejecutando {0}.", this.GetType().Name));

            // The configured timeout is passed again as the transport's wait for the reply.
            CommandResponse _CommandResponse = _Transport.SendAndReceiveCommand(_pinPadCommand, pConfigurationAgentSettings.PinpadTimeOut);
            if (_CommandResponse == null)
            {
                // The context's ResponseCode is set here only on a missing reply; a pad-reported
                // failure leaves it untouched.
                pTransactionContext.ResponseCode = "102";
                return new TransactionResult { CodeResult = "102" };
            }


            TransactionResult _TransactionResult = new TransactionResult();
            _TransactionResult.CodeResult = _CommandResponse.GetStringTag(COMMAND_STATUS);
            _TransactionResult.PinpadSerialNumber = _CommandResponse.GetStringTag(PINPAD_SERIALNUMBER);
            // STAN is the transport's counter read after the exchange.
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
