/*
 * Sends the pinpad a fire-and-forget command (0x02, 0x03) that carries only the configured
 * timeout. It does not wait for an acknowledgement or a reply, and it reports code "00" without
 * checking any response.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.PinPadLibrary.Commands
{
    public class CancelTransactionCommand : IPinPadCommand
    {
        private Transport _Transport;

        private const byte PINPAD_TIMEOUT = 0x01;
        private const byte COMMAND_STATUS = 0x50;
        private const byte PINPAD_SERIALNUMBER = 0x51;

        public CancelTransactionCommand(Transport pTransport)
        {
            _Transport = pTransport;
        }

        public TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext)
        {
            var lCommand = new PinPadCommand(new byte[] { 0x02, 0x03 });
            // The timeout goes as two big-endian bytes, high byte first; for example 1500 becomes
            // 0x05, 0xDC.
            lCommand.AddData(PINPAD_TIMEOUT, new byte[] { (byte)(pConfigurationAgentSettings.PinpadTimeOut / 256), (byte)(pConfigurationAgentSettings.PinpadTimeOut % 256) });

            if (Transport.Logger != null) Transport.Logger.LogInfo(string.Format("Ejecutando {0}.", GetType().Name));
            _Transport.SendCommand(lCommand);

            // "00" is also returned when no pinpad port could be opened, because
            // Transport.SendCommand then writes nothing and reports no error.
            return new TransactionResult() { CodeResult = "00" };
        }

        /// <summary>
        /// Holds no state, so the result passed in is ignored.
        /// </summary>
        public void SetTransactionResult(TransactionResult pTransactionResult)
        {
            
        }
    }
}
