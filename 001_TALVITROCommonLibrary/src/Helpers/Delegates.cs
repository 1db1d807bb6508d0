/*
 * A delegate type that takes no arguments and returns nothing.
 */
namespace TALVITRO.CommonLibrary.Helpers
{
    public delegate void Func();
}
