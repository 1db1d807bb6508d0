using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.PinPadLibrary.Commands
{
    public partial class ParametersUpdateCommand: IPinPadCommand
    {

        private Transport _Transport;

        /// <summary>
        /// Only stores the transport; the command logic lives in another part of this partial
        /// class.
        /// </summary>
        public ParametersUpdateCommand(Transport pTransport)
        {
            this._Transport = pTransport;
        }
    }
}
