/*
 * Holds the state of one transaction: what kind it is, the amounts and identifiers sent, the
 * response fields received, and dictionaries for extra pinpad data, ticket lines and raw response
 * bytes. Concrete subclasses decide the work by implementing GetCommands, which turns that state
 * into a list of IPinPadCommand. The second overload also receives a TransactionResult to draw on.
 * The class does no validation, so every value is whatever callers assign.
 */
using System;
using System.Collections.Generic;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.PinPad;

namespace TALVITRO.CommonLibrary.Context
{
    public abstract class AbstractTransactionContext
    {
        /// <summary>
        /// Members take implicit numbers from 0 in declaration order, from UPDATE_SOFTWARE as 0 to
        /// CANCEL_TRANSAC as 16. Inserting or reordering entries changes the number of every later
        /// one wherever the value is stored or compared as an integer.
        /// </summary>
        public enum TransactionType
        {
            UPDATE_SOFTWARE,
            UPDATE_PARAMETERS,
            GET_TRANSPORT_KEY,
            INSERT_IPEK,
            ADQ_SALE,
            ADQ_CANCELLATION,
            ADQ_REPAYMENT,
            ADQ_TEST_CONNECTION,
            ADQ_REVERSAL,
            TALVITRO_TAE,
            TALVITRO_PDS,
            TALVITRO_MDP,
            TALVITRO_CONSULTA,
            TALVITRO_CONSULTASALDO,
            DISPLAY_MESSAGE,
            TALVITRO_NOMDP,
            CANCEL_TRANSAC
        };
        #region attributes
        /// <summary>
        /// Defaults to UPDATE_SOFTWARE, the value 0, when never assigned, so an unset context looks
        /// like that type to anything that switches on it.
        /// </summary>
        public TransactionType TransactionID { get; set; }
        /// <summary>
        /// Valor De La Compra
        /// </summary>
        public Decimal Amount { get; set; }
        /// <summary>
        /// Monto Adicional 
        /// </summary>
        public Decimal AdditionalAmount { get; set; }
        /// <summary>
        /// mensaje devuelto de la transaccion
        /// </summary>
        public String Message { get; set; }
        /// <summary>
        /// indica si es Tarjeta Bancaria
        /// </summary>
        public Boolean IsBankCard { get; set; }
        /// <summary>
        /// Numero de Factura
        /// </summary>
        public Int32 NoTicket { get; set; }
        /// <summary>
        /// Moneda de la transacción
        /// </summary>
        public String CurrencyCode { get; set; }
        /// <summary>
        /// SKU del Servicio
        /// </summary>
        public String SkuServicio { get; set; }
        /// <summary>
        /// Cargo por servicio
        /// </summary>
        public String Cargoservicio { get; set; }
        /// <summary>
        /// Numero de referencia de compra
        /// </summary>
        public String Referencia { get; set; }
        /// <summary>
        /// Codigo De progesamiento Pinpad
        /// </summary>
        public String ProcessingCode { get; set; }
        /// <summary>
        /// Numero De Autorizacion Hasta 6 Dígitos
        /// </summary>
        public String AuthorizationCode { get; set; }
        /// <summary>
        /// Identificador o Token de la conexion con el pinpad
        /// </summary>
        public String ConnectionId { get; set; }
        /// <summary>
        /// Código de respuesta de la transacción
        /// </summary>
        public String ResponseCode { get; set; }
        /// <summary>
        /// Numero autorización asigniado por el banco
        /// </summary>
        public String AuthorizationNumber { get; set; }
        /// <summary>
        /// Mensaje de respuestas
        /// </summary>
        public String ResponseMessage { get; set; }
        /// <summary>
        /// Hora Local de la transacción
        /// </summary>
        public DateTime ReversalDateTime { get; set; }
        /// <summary>
        /// STAN Original de la transacción
        /// </summary>
        public String ReversalSTAN { get; set; }
        /// <summary>
        /// RRN Original de la transacción
        /// </summary>
        public String ReversalRRN { get; set; }
        /// <summary>
        /// Next System Trace Audit NumberPara el Reverso y la cancelacion
        /// </summary>
        public Int32 STAN { get; set; }
        /// <summary>
        /// Identificacion del Cliente del Agente
        /// </summary>
        public String IdCliente { get; set; }
        /// <summary>
        /// Diccionario de valor que se pude enviar al Pinpad. El primer valor de data es el id del valor
        /// </summary>
        public Dictionary<String, String> dictionaryData { get; set; }
        /// <summary>
        /// Configuración Del Agente
        /// </summary>
        public Transaction TransactionInfo { get; set; }
        /// <summary>
        /// Ticket
        /// </summary>
        public Dictionary<String, String> Ticket { get; set; }
        /// <summary>
        /// Información recibida del Pinpad o del Adquirente
        /// </summary>
        public Dictionary<string, byte[]> ResponseValues { get; set; }

        #endregion
        #region Abstract Methods
        /// <summary>
        /// Each subclass returns the IPinPadCommand list for its kind of transaction, built from
        /// the properties above.
        /// </summary>
        public abstract List<IPinPadCommand> GetCommands();
        /// <summary>
        /// Overload that also receives a TransactionResult, so the list can be built from values in
        /// it as well as from this context.
        /// </summary>
        public abstract List<IPinPadCommand> GetCommands(TransactionResult lTransactionResult);
        #endregion
        #region Constructor
        /// <summary>
        /// Protected and empty, so nothing is initialized. dictionaryData, Ticket, ResponseValues
        /// and TransactionInfo start null, the amounts, NoTicket and STAN start at 0, and
        /// ReversalDateTime starts at DateTime.MinValue. A subclass or caller must assign whatever
        /// it later reads.
        /// </summary>
        protected AbstractTransactionContext() { }
        #endregion
    }

}
