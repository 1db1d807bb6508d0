/*
 * Raised by the finish step on missing input, a reply error or non-approval.
 */
namespace TALVITRO.PinPadLibrary.Exceptions
{
    public class FinishTransactionException : PinpadException
    {
        public FinishTransactionException(string pMessage)
            : base(pMessage)
        {
        }
    }
}
