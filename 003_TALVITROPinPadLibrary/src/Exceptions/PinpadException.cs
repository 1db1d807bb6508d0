/*
 * Base of the pinpad errors; it prefixes every message with "PinpadException: ".
 */
using System;

namespace TALVITRO.PinPadLibrary.Exceptions
{
    public class PinpadException : Exception
    {
        public PinpadException(String pMessage)
            : base ("PinpadException: " + pMessage)
        {
        }
    }
}
