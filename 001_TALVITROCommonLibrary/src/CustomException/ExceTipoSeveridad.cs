/*
 * Severity categories whose values follow declaration order, 0 to 9, so inserting a member
 * renumbers every member after it.
 */
namespace TALVITRO.CommonLibrary.CustomException
{
    public enum ExceTipoSeveridad
    {
        Log,                //  0
        Warning,            //  1
        ErrorBd,            //  2
        ErrorConnection,    //  3
        ErrorApp,           //  4
        ErrorController,    //  5
        ErrorEncrypter,     //  6
        InfoIncomplete,     //  7
        ErrorSevere,        //  8
        Informative         //  9

    }
}
