/*
 * Every interval, at any second of the day except the two boundary ones, sends the pinpad a
 * software update and then a parameters update, using the settings given at construction. It is
 * enabled from construction.
 */
using System;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.PinPadLibrary.Commands;
using TALVITRO.PinPadLibrary.Control;
using TALVITRO.ProcessorAgent.PinPad;

namespace TALVITRO.ProcessorAgent.BatchModel
{
    public partial class BatchUpdaterPinPad : BatchHandler
    {
        private readonly ConfigurationAgentSettings _ConfigurationAgentSettings;

        public BatchUpdaterPinPad(ConfigurationAgentSettings pConfigurationAgentSettings,
            ILog pLogger, int interval)
            : base(pLogger, new TimeSpan(0, 0, 0), new TimeSpan(23, 59, 59), interval, true)
        {
            this._ConfigurationAgentSettings = pConfigurationAgentSettings;
        }

        /// <summary>
        /// Asks the pad to update its software and then its parameters.
        /// </summary>
        protected override void ExecuteBatch()
        {
            var transport = PinPadManager.MainTransport;
            // Both commands share one context, so the parameters update sees whatever the software
            // update left in it; if the software update throws, the parameters update is skipped
            // and the base class logs the error.
            var context = new TransactionContext();
            new SoftwareUpdateCommand(transport).Execute(_ConfigurationAgentSettings, context);
            new ParametersUpdateCommand(transport).Execute(_ConfigurationAgentSettings, context);
        }

        protected override string BatchName()
        {
            return "Batch Updater PinPad";
        }
    }
}
