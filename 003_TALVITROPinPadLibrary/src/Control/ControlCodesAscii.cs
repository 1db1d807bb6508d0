namespace TALVITRO.PinPadLibrary.Control
{
    /// <summary>
    /// Control bytes of the device link frame: STX opens it, ETX closes it, ACK confirms it.
    /// </summary>
    internal enum ControlCodesAscii
    {
        STX =   0x02,
        ETX =   0x03,
        ACK =   0x06
    };
}
