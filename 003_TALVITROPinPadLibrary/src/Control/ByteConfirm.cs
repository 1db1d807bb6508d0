/*
 * Names the one-byte replies ACK, NAK and EOT with their ASCII codes, and NON as zero.
 */
namespace TALVITRO.PinPadLibrary.Control
{
    internal enum ByteConfirm
    {
        ACK =   0x06,
        NAK =   0x15,
        EOT =   0x04,
        NON =   0x00
    };
}
