/*
 * A minimal transaction context that supplies no pinpad commands: both GetCommands overloads
 * return a new empty list, whatever result is passed in.
 */
using System.Collections.Generic;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.PinPadLibrary.Commands;

namespace TALVITRO.PinPadLibrary.Control
{
    class PinPadTrxContext : AbstractTransactionContext
    {
        public override List<IPinPadCommand> GetCommands()
        {
            return new List<IPinPadCommand>();
        }

        public override List<IPinPadCommand> GetCommands(TransactionResult lTransactionResult)
        {
            return new List<IPinPadCommand>();
        }
    }
}
