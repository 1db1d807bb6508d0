/*
 * Turns a transaction context into the matching pinpad transaction object. The constructor creates
 * one Transport on the configured COM port. BuildTransaction opens that port if it is closed, then
 * picks an ITransaction by the context's processing code. Every object it builds gets that same
 * transport, along with the context, settings and log.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.CustomException;
using TALVITRO.CommonLibrary.Helpers;
using TALVITRO.Marabunta.Repository.Transactions;
using TALVITRO.PinPadLibrary.Control;

namespace TALVITRO.Marabunta.Repository
{
	public class TransactionRepository
	{
	    private ConfigurationAgentSettings _Configuration;
	    private Transport _Transport;
	    private ILog _Log;

	    public TransactionRepository(ConfigurationAgentSettings pConfiguration, ILog pLog)
	    {
	        _Transport = new Transport(pConfiguration.PinpadCOMPort);
	        _Configuration = pConfiguration;
	        _Log = pLog;
        }

	    public Transport Transport
	    {
	        get { return _Transport; }
	    }

		public ITransaction BuildTransaction(CommonLibrary.Context.AbstractTransactionContext pContext)
		{
		    // The port is opened here, on first use, rather than in the constructor; later calls
		    // reuse it while it stays open.
		    if (!_Transport.IsOpen())
		    {
		        _Transport.OpenPort();
		    }
		    switch (pContext.ProcessingCode)
			{
				case "0304":
				    return new UpdateSoftware(_Transport, pContext, _Configuration, _Log);
                case "0305":
                    return new UpdateParameters(_Transport, pContext, _Configuration, _Log);
                case "0306":
                    return new CancelTransaction(_Transport, pContext, _Configuration, _Log);
                case "0644":
                    return new ShowMessage(_Transport, pContext, _Configuration, _Log);
                // Any code not listed, for example "0307", throws a severe ProcessorAgentException
                // that carries the code.
                default:
                    throw new ProcessorAgentException("ProccesCode - No Found", ExceTipoSeveridad.ErrorSevere, pContext.ProcessingCode);
			}
		}
    }
}
