/*
 * Adapts ILog to one static log4net logger named after the Logger type, sending info, error and
 * warning calls to Info, Error and Warn.
 */
using log4net.Config;
using log4net;
using System.Reflection;

namespace TALVITRO.CommonLibrary.Helpers
{
    public class Logger : TALVITRO.CommonLibrary.Helpers.ILog
    {
        private static readonly log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Explicit implementations, reachable only through an ILog reference.
        /// </summary>
        void ILog.LogInfo(string pString)
        {
            log.Info(pString);
        }

        void ILog.LogError(string pString)
        {
            log.Error(pString);
        }

        void ILog.LogWarning(string pString)
        {
            log.Warn(pString);
        }
    }
}
