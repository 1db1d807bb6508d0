/*
 * Pings the pinpad with command 0x90, 0x02 and turns its reply into a TransactionResult holding
 * the status code, the serial number and the transport's command counter as STAN. Unlike the other
 * commands, it returns null rather than a "102" result when no reply is parsed.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.PinPadLibrary.Commands
{
    public class EchoCommand : IPinPadCommand
    {
        private Transport _Transport;

        private const byte PINPAD_TIMEOUT = 0x01;
        private const byte COMMAND_STATUS = 0x50;
        private const byte PINPAD_SERIALNUMBER = 0x51;

        public EchoCommand(Transport pTransport)
        {
            _Transport = pTransport;
        }

        public TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext)
        {
            var lCommand = new PinPadCommand(new byte[] { 0x90, 0x02 });
            lCommand.AddData(PINPAD_TIMEOUT, new byte[] { (byte)(pConfigurationAgentSettings.PinpadTimeOut / 256), (byte)(pConfigurationAgentSettings.PinpadTimeOut % 256) });

            if (Transport.Logger != null) Transport.Logger.LogInfo(string.Format("Ejecutando {0}.", GetType().Name));
            // Blocks first for the ACK and then for the full reply frame, each bounded by the same
            // timeout. Format or command-mismatch errors from Transport's parser surface here as
            // MessageFormatException or CommandException.
            CommandResponse lCommandResponse = _Transport.SendAndReceiveCommand(lCommand, pConfigurationAgentSettings.PinpadTimeOut);

            if (lCommandResponse == null)   //o mal cableado.
            {
                return null;
            }

            var result = new TransactionResult();
            result.CodeResult = lCommandResponse.GetStringTag(COMMAND_STATUS);
            result.PinpadSerialNumber = lCommandResponse.GetStringTag(PINPAD_SERIALNUMBER);
            // CommandCounter holds whatever Transport read from tag 0x56 while probing, or
            // whatever a caller assigned; this command does not change it.
            result.STAN = _Transport.CommandCounter;
            if (Transport.Logger != null) Transport.Logger.LogInfo(string.Format("{0} consluido, con estatus {1}", GetType().Name, result.CodeResult));
            return result;
        }

        public void SetTransactionResult(TransactionResult pTransactionResult)
        {
            
        }
    }
}
