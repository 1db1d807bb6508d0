/*
 * Builds the whole service runtime inside the constructor: the logger, then the settings, the pin
 * pad manager, the transaction service, the TCP listener and the batch reversal manager. Each
 * later step reads the settings and logger set by the earlier ones, so the order in Initializer is
 * required. The listening socket is bound and accepting before the service control manager ever
 * calls OnStart. If logger setup throws, _Logger stays null and every component still receives it.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.ProcessorAgent.Configuration;
using TALVITRO.ProcessorAgent.PinPad;
using TALVITRO.ProcessorAgent.Reversal;
using TALVITRO.ProcessorAgent.Services;
using TALVITRO.ProcessorAgent.SocketListener;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace TALVITRO.ProcessorAgent
{
    internal partial class ProcessorAgent : ServiceBase
    {
        /// <summary>
        /// Filled by LoadConfigurations; every later Load step reads it, so it must be set first.
        /// </summary>
        private ConfigurationAgentSettings _configurationAgentSettings;
        private PinPadManager _pinPadManager;
        private IProcessTransactionService _processTransactionService;
        /// <summary>
        /// Static so the static InitializeLogger can assign it; null if that method fails before
        /// the Logger is created.
        /// </summary>
        private static ILog _Logger;
        private SocketServer _socketServer;

        public BatchManagerReversals ManagerReversals;
        public ProcessorAgent()
        {
            // Initializer runs before InitializeComponent, so any configuration or socket failure
            // throws out of the constructor before ServiceName is set.
            Initializer();
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
        }

        protected override void OnStop()
        {
        }

        private void Initializer()
        {
            //Load Log
            InitializeLogger();
            //Load Configuration
            LoadConfigurations();
            //Conectate TCP
            LoadPinPadManager();
            //Load Process Service
            LoadProcessingService();
            //Load Listener Socket
            LoadListenerService();
            LoadBatchReversal();
        }

        private void LoadConfigurations()
        {
            LoadConfiguration configurationLoad;

            // PathConfig is joined by plain string concatenation rather than Path.Combine, so it
            // must begin with a separator: executable folder C:\svc plus \conf\agent.xml gives
            // C:\svc\conf\agent.xml, while conf\agent.xml would give C:\svcconf\agent.xml.
            configurationLoad = new LoadConfiguration(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + System.Configuration.ConfigurationSettings.AppSettings["PathConfig"], true, _Logger);

            _configurationAgentSettings = configurationLoad.Settings;
        }

        private void LoadPinPadManager()
        {
            _pinPadManager = new PinPadManager(this._configurationAgentSettings, _Logger);
        }

        private void LoadProcessingService()
        {
            _processTransactionService = new ProcessTransactionService(this._configurationAgentSettings, _Logger);
        }

        private void LoadListenerService()
        {
            _socketServer = new SocketServer(_Logger);
            // IPAddress.Parse throws on a malformed address and Bind throws if the port is taken;
            // either failure surfaces from the constructor.
            _socketServer.Listen(this._configurationAgentSettings.config.ConfigurationSocketListener.IPAddress, this._configurationAgentSettings.config.ConfigurationSocketListener.TcpPort);
        }

        /// <summary>
        /// Moves every log4net file appender into the PathLog folder under the executable's folder
        /// and keeps only the file name, e.g. logs\agent.log with PathLog \Logs becomes &lt;exe
        /// folder&gt;\Logs\agent.log.
        /// </summary>
        private static void InitializeLogger()
        {
            string basedir;
            try
            {
                basedir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + ConfigurationSettings.AppSettings["PathLog"];
                foreach (var appender in log4net.LogManager.GetRepository().GetAppenders())
                {
                    if (appender is log4net.Appender.FileAppender)
                    {
                        var fileAppender = appender as log4net.Appender.FileAppender;
                        fileAppender.File = Path.Combine(basedir, Path.GetFileName(fileAppender.File));
                        // ActivateOptions makes the appender reopen at the new File path; without
                        // it the old path stays in use.
                        fileAppender.ActivateOptions();
                    }
                }
                _Logger = new Logger();
            }
            catch (Exception e)
            {
                // Console output is the only trace here; a service normally has no visible
                // console.
                Console.WriteLine("No seinicializo el log, error:" + e.ToString());
            }
        }

        private void LoadBatchReversal()
        {
            // Reads BatchReversalInterval, so it depends on LoadConfigurations having run.
            ManagerReversals = new BatchManagerReversals(_configurationAgentSettings,_Logger,_configurationAgentSettings.config.AgentSettings.BatchReversalInterval);
        }
    }
}
