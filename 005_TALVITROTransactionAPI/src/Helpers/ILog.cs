/*
 * Declares the three logging methods, each taking one message string, that the processor and
 * socket client call.
 */
namespace TALVITRO.TransactionAPI.Helpers
{
    public interface ILog
    {
        void LogInfo(string pString);
        void LogError(string pString);
        void LogWarning(string pString);
    }
}
