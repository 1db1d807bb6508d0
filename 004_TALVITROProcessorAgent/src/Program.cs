/*
 * Process entry point: constructs one ProcessorAgent, which already loads configuration and opens
 * the listener, and passes it to ServiceBase.Run. Run blocks while the service control manager
 * drives the service.
 */
using System.ServiceProcess;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.ProcessorAgent.SocketListener;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.ProcessorAgent.Reversal;
using TALVITRO.ProcessorAgent.PinPad;
using TALVITRO.ProcessorAgent.Services;
using TALVITRO.ProcessorAgent.SocketListener.net;


namespace TALVITRO.ProcessorAgent
{
    class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            #region Service

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new ProcessorAgent() 
            };
            ServiceBase.Run(ServicesToRun);

            #endregion
        }

    }
}
