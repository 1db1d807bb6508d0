/*
 * Logging contract with one method per level, each taking a message string.
 */
namespace TALVITRO.CommonLibrary.Helpers
{
    public interface ILog
    {
        void LogInfo(string pString);
        void LogError(string pString);
        void LogWarning(string pString);
    }
}
