/*
 * Every interval, at any second of the day except the two boundary ones, reopens the pinpad
 * transport when it exists but is closed. It is enabled from construction, and the settings
 * argument is not kept.
 */
using System;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.PinPadLibrary.Control;
using TALVITRO.ProcessorAgent.PinPad;

namespace TALVITRO.ProcessorAgent.BatchModel
{
    public partial class BatchInitializerPinPad : BatchHandler
    {
        public BatchInitializerPinPad(ConfigurationAgentSettings pConfigurationAgentSettings, 
            ILog pLogger, int interval)
            : base(pLogger, new TimeSpan(0, 0, 0), new TimeSpan(23, 59, 59), interval, true)
        {

        }

        /// <summary>
        /// Opens the pinpad transport again when no pad was found on it.
        /// </summary>
        protected override void ExecuteBatch()
        {
            var transport = PinPadManager.MainTransport;
            // With no transport there is nothing to reopen, so the tick does nothing.
            if (transport != null && !transport.IsOpen())
            {
                transport.OpenPort();
            }
        }

        protected override string BatchName()
        {
            return "Batch Initializer PinPad";
        }
    }
}
