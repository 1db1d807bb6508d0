/*
 * Sends a one-tag request over the shared Transport and turns the reply into a TransactionResult.
 * Each log call goes through the static Transport.Logger and is skipped when it is null. A null
 * reply short-circuits with code "102"; otherwise the tag 80 text becomes CodeResult as is, with
 * no check of its value.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.PinPadLibrary.Commands
{
    /// <summary>
    /// Sends command 0x01 0x02 with only a timeout so the pad updates its parameters, and reads
    /// back status and serial number.
    /// </summary>
    public partial class ParametersUpdateCommand: IPinPadCommand
    {
        private const byte PINPAD_TIMEOUT = 0x1;
        private const byte COMMAND_STATUS = 80;
        private const byte PINPAD_SERIALNUMBER = 81;

        private Transport _Transport;

        public ParametersUpdateCommand(Transport pTransport)
        {
            this._Transport = pTransport;
        }

        public TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext)
        {
            PinPadCommand _pinPadCommand = new PinPadCommand(new byte[2] { 0x01, 0x02 });

            // The only request data is the timeout, split high byte first: 300 gives 300 / 256 = 1
            // and 300 % 256 = 44, so {0x01, 0x2C}.
            _pinPadCommand.AddData(PINPAD_TIMEOUT,
                                         new byte[2]
                                                        { 
                                                           (byte)(pConfigurationAgentSettings.PinpadTimeOut / 256),                                                           
                                                           (byte)(pConfigurationAgentSettings.PinpadTimeOut % 256)
                                                        }
                                        );

            // Logger is a static member of Transport and may be unset, so every log call is
            // guarded.
            if (Transport.Logger != null)
                Transport.Logger.LogInfo(string.Format("Ejecutando {0}.", this.GetType().Name));

            // The same timeout value also bounds the transport's wait for the reply.
            CommandResponse _CommandResponse = _Transport.SendAndReceiveCommand(_pinPadCommand, pConfigurationAgentSettings.PinpadTimeOut);
            if (_CommandResponse == null)
            {
                // The failure code is set on the caller's context, not only on the returned
                // result.
                pTransactionContext.ResponseCode = "102";
                return new TransactionResult { CodeResult = "102" };
            }

            TransactionResult _TransactionResult = new TransactionResult();
            // CodeResult keeps the raw text of tag 80, so a non-success status still returns a
            // normally filled result.
            _TransactionResult.CodeResult = _CommandResponse.GetStringTag(COMMAND_STATUS);
            _TransactionResult.PinpadSerialNumber = _CommandResponse.GetStringTag(PINPAD_SERIALNUMBER);
            // STAN comes from the transport's counter as it stands after the reply.
            _TransactionResult.STAN = _Transport.CommandCounter;

            if (Transport.Logger != null)
                Transport.Logger.LogInfo(string.Format("{0} concluido, con estatus {1}", this.GetType().Name, _TransactionResult.CodeResult));

            return _TransactionResult;
        }

        public void SetTransactionResult(TransactionResult pTransactionResult)
        {
        }
    }
}
