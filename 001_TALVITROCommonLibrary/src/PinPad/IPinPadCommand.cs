/*
 * Defines a command step that receives a TransactionResult through SetTransactionResult and
 * returns a result from Execute, given the agent settings and the context of the transaction being
 * processed.
 */
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Context;
namespace TALVITRO.CommonLibrary.PinPad
{    
    public interface IPinPadCommand
    {
        void SetTransactionResult(TransactionResult pTransactionResult);

        /// <summary>
        /// Ejecuta el comando y regresa el resultado.
        /// </summary>
        /// <param name="pConfigurationAgentSettings">Configuración del agente</param>
        /// <param name="pTransactionContext">Transacción que esta siendo procesada.</param>
        /// <returns>Resultado del comando.</returns>
        TransactionResult Execute(ConfigurationAgentSettings pConfigurationAgentSettings, AbstractTransactionContext pTransactionContext);
    }
}
