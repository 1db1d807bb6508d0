/*
 * Runs a list of pin-pad commands against one transaction context, configuring the port through
 * the static Transport whenever an instance is built. MainTransport is a static slot shared by
 * every instance; ProcessTransactionServiceV2 fills it from its repository, so the last such
 * service built decides its value.
 */
using System.Collections.Generic;
using System.Timers;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;
using TALVITRO.ProcessorAgent.BatchModel;

namespace TALVITRO.ProcessorAgent.PinPad
{
    public class PinPadManager
    {
        private ConfigurationAgentSettings _ConfigurationAgentSettings;
        private ILog _Logger;
        private BatchInitializerPinPad _BatchInitializerPinPad;
        private BatchUpdaterPinPad _BatchUpdaterPinPad;
        public static  Transport MainTransport {get;set;}
        public PinPadManager(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            this._ConfigurationAgentSettings = pConfigurationAgentSettings;
            this._Logger = pLogger;
            this.Initializer();
        }

        private void Initializer()
        {                        
            Transport.ConfigurePort(this._Logger);
        }
        

        /// <summary>
        /// Commands run in list order and only the last command's result is returned; an empty list
        /// returns null, and an exception from any command stops the rest and reaches the caller.
        /// </summary>
        internal TransactionResult ProcessCommands(List<IPinPadCommand> pPinpadCommands, TransactionContext pTransactionContext)
        {
            TransactionResult transactionResult = null;
            foreach (IPinPadCommand pinpadCommand in pPinpadCommands)
            {
                transactionResult = pinpadCommand.Execute(this._ConfigurationAgentSettings, pTransactionContext);

            }
            return transactionResult;
        }
    }
}
