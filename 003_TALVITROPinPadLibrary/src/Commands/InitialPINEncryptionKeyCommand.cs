/*
 * Loads an initial PIN encryption key and its check value into the pinpad (command 0x01, 0x04),
 * both taken from the TransactionResult given earlier to SetTransactionResult. It sends the frame,
 * waits for the reply and returns the status code, the serial number and the transport's command
 * counter as STAN. When no reply is parsed, it returns code "102" instead.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.PinPadLibrary.Commands
{
    public class InitialPINEncryptionKeyCommand : IPinPadCommand
    {
        private Transport _Transport;
        /// <summary>
        /// Set by SetTransactionResult; Execute reads both key fields from it, so it must be set
        /// before Execute runs.
        /// </summary>
        private TransactionResult _TransactionResult;

        private const byte PINPAD_TIMEOUT = 0x01;
        private const byte IPEK = 0x02;
        private const byte KCV_IPEK = 0x03;
        private const byte COMMAND_STATUS = 0x50;
        private const byte PINPAD_SERIALNUMBER = 0x51;

        public InitialPINEncryptionKeyCommand(Transport pTransport)
        {
            _Transport = pTransport;
        }

        public TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext)
        {
            var lCommand = new PinPadCommand(new byte[] { 0x01, 0x04 });
            // A zero or negative timeout is replaced by 1500 and written back into the settings
            // object that was passed in, so the new value persists for anyone else holding that
            // object.
            if (pConfigurationAgentSettings.PinpadTimeOut <= 0)
            {
                pConfigurationAgentSettings.PinpadTimeOut = 1500;
            }
            // The timeout is sent as two big-endian bytes; for example, 1500 goes out as 0x05,
            // 0xDC.
            lCommand.AddData(PINPAD_TIMEOUT, new byte[] { (byte)(pConfigurationAgentSettings.PinpadTimeOut / 256), (byte)(pConfigurationAgentSettings.PinpadTimeOut % 256) });
            // Either key part may be absent; a null value leaves its tag out rather than sending
            // an empty one.
            if (_TransactionResult.InitialPINEncryptionKey != null)
            {
                lCommand.AddData(IPEK, _TransactionResult.InitialPINEncryptionKey);
            }
            if (_TransactionResult.KCVInitialPINEncryptionKey != null)
            {
                lCommand.AddData(KCV_IPEK, _TransactionResult.KCVInitialPINEncryptionKey);
            }

            if(Transport.Logger != null) Transport.Logger.LogInfo(string.Format("Ejecutando {0}.", GetType().Name));
            var lCommandResponse = _Transport.SendAndReceiveCommand(lCommand, pConfigurationAgentSettings.PinpadTimeOut);

            // "102" signals that no reply was parsed, and it is also stored on the context.
            if (lCommandResponse == null)   //o mal cableado.
            {
                pTransactionContext.ResponseCode = "102"; //No response.
                return new TransactionResult() { CodeResult = "102" };
            }
            var result = new TransactionResult();
            // CodeResult carries the pinpad's own status text from tag 0x50; no success check is
            // made here, so callers must inspect it.
            result.CodeResult = lCommandResponse.GetStringTag(COMMAND_STATUS);
            result.PinpadSerialNumber = lCommandResponse.GetStringTag(PINPAD_SERIALNUMBER);
            result.STAN = _Transport.CommandCounter;
            if (Transport.Logger != null) Transport.Logger.LogInfo(string.Format("{0} consluido, con estatus {1}", GetType().Name, result.CodeResult));
            return result;
        }

        public void SetTransactionResult(TransactionResult pTransactionResult)
        {
            _TransactionResult = pTransactionResult;
        }
    }
}
