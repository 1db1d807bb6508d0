using System;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Helpers;

namespace TALVITRO.ProcessorAgent.BatchModel
{
    public partial class BatchUpdaterPinPad : BatchHandler
    {
        /// <summary>
        /// Always enabled and allowed at any second of the day except the two exclusive bounds.
        /// </summary>
        public BatchUpdaterPinPad(ConfigurationAgentSettings pConfigurationAgentSettings,
            ILog pLogger, int interval)
            : base(pLogger, new TimeSpan(0, 0, 0), new TimeSpan(23, 59, 59), interval, true)
        {

        }
    }
}
