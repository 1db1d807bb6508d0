/*
 * Raised when a received frame fails the STX, ETX, CRC or length checks.
 */
namespace TALVITRO.PinPadLibrary.Exceptions
{
    public class MessageFormatException : PinpadException
    {
        public MessageFormatException(string pMessage)
            : base(pMessage)
        {
        }
    }
}
