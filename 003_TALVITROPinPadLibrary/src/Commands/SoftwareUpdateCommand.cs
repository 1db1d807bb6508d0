using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.PinPadLibrary.Commands
{
    public partial class SoftwareUpdateCommand: IPinPadCommand
    {
        private Transport _Transport;

        /// <summary>
        /// Only stores the transport; the command logic lives in another part of this partial
        /// class.
        /// </summary>
        public SoftwareUpdateCommand(Transport pTransport)
        {
            this._Transport = pTransport;
        }
    }
}
