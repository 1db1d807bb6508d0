/*
 * Raised when a pinpad reply's command or subcommand differs from the request.
 */
namespace TALVITRO.PinPadLibrary.Exceptions
{
    public class CommandException : PinpadException
    {
        public CommandException(string pMessage)
            : base(pMessage)
        {
        }
    }
}
