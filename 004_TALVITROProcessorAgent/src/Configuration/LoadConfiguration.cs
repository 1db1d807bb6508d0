using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.ProcessorAgent.Client;
using TALVITRO.ProcessorAgent.Services;
using System.Xml.Serialization;

namespace TALVITRO.ProcessorAgent.Configuration
{
    /// <summary>
    /// Loads the agent settings at construction and, when asked, reloads them whenever an xml file
    /// in the watched location is written.
    /// </summary>
    public class LoadConfiguration
    {
        private static ILog _Logger;
        private const bool DEFAULT_NOTIFY_BEHAVIOUR = false;

        private readonly string _configFileName;

        private FileSystemWatcher fileWatcher;

        public ConfigurationAgentSettings Settings { get; private set; }

        public System.Configuration.ConfigurationSettings Config { get; set; }


        /// <summary>
        /// Passes the static logger, which stays null until another instance has been built with a
        /// logger, so ReadConfiguration would fail on it.
        /// </summary>
        public LoadConfiguration(string configFileName)
            : this(configFileName, DEFAULT_NOTIFY_BEHAVIOUR, _Logger)
        {
        }

        public LoadConfiguration(string configFileName, bool notifyOnFileChange, ILog logger)
        {
            _configFileName = configFileName;

            // The logger is static, so the last instance built replaces it for every instance.
            _Logger = logger;

            // Read initial content
            ReadConfiguration();

            // Watch for file changes
            if (notifyOnFileChange) WatchConfigFile();
        }

        private void WatchConfigFile()
        {
            // The path given is the watched directory and the filter narrows it to xml files; only
            // last-write changes raise events.
            fileWatcher = new FileSystemWatcher(_configFileName)
            {
                NotifyFilter = NotifyFilters.LastWrite,
                Filter = "*.xml"
            };

            fileWatcher.Changed += fileWatcher_Changed;
            fileWatcher.EnableRaisingEvents = true;
        }

        public void ReadConfiguration()
        {
            System.Console.WriteLine("Read Configuration");
            // Reads the shared singleton back in place, so every holder of Instance sees the
            // reloaded values, and none sees them cleared while the files are read.
            ConfigurationAgentSettings.Instance.Load();
            Settings = ConfigurationAgentSettings.Instance;
            _Logger.LogInfo("Se inicializo la configuración versión:" + Settings.Version);
        }

        /// <summary>
        /// Editors often raise several Changed events per save; disabling events and waiting ten
        /// seconds collapses them into one reload.
        /// </summary>
        private void fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Prevent more events from being raised
                fileWatcher.EnableRaisingEvents = false;

                // Wait to allow for the writer to release the file handle
                lock (sender)
                {
                    Thread.Sleep(new TimeSpan(0, 0, 0, 10));
                    ReadConfiguration();
                }
            }
            catch (Exception exception)
            {
                // A failed reload only reaches the console and keeps the settings read before.
                System.Console.WriteLine(exception);
            }
            finally
            {
                // Events are re-enabled even after a failure, so the next save triggers another
                // reload.
                fileWatcher.EnableRaisingEvents = true;
            }
        }
    }
}
