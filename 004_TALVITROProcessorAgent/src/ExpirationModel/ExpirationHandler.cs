/*
 * Relays a System.Timers elapsed callback as TimeoutEvent, raised with empty arguments, to whoever
 * has subscribed; the agent settings and logger passed at construction are kept in fields.
 */
using TALVITRO.CommonLibrary.Configuration;
using System;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;


namespace TALVITRO.ProcessorAgent.ExpirationModel
{
    public class ExpirationHandler
    {
        public event TimeoutEventHandler TimeoutEvent;
        private ConfigurationAgentSettings _ConfigurationAgentSettings;
        private ILog _Ilogger;

        public ExpirationHandler(ConfigurationAgentSettings pConfigurationAgentSettings, ILog pLogger)
        {
            this._Ilogger = pLogger;
            this._ConfigurationAgentSettings = pConfigurationAgentSettings;
        }
        
        private void _TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Raising only when a subscriber exists avoids invoking a null delegate.
            if (this.TimeoutEvent != null)
                this.TimeoutEvent(this, EventArgs.Empty);
        }

    }
}
