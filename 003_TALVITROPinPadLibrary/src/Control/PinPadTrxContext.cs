using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Commands;

namespace TALVITRO.PinPadLibrary.Control
{
    /// <summary>
    /// Empty context used only when probing ports.
    /// </summary>
    class PinPadTrxContext : AbstractTransactionContext
    {
    }
}
