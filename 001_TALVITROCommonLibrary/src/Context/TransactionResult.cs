/*
 * Collects what a transaction produced, from response codes and the authorization number to card
 * data, keys and EMV tags, in one settable object with no validation. ConvertToResponse flattens
 * only the response fields and the Ticket entries into pipe-delimited Key:Value text; the other
 * properties are carried for callers and are not part of that text. NoTicket is a string here but
 * an Int32 on AbstractTransactionContext, so moving it between them needs a conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TALVITRO.CommonLibrary.Context
{
    public class TransactionResult
    {
        /// <summary>
        /// Not written by ConvertToResponse, which reports ResponseCode instead.
        /// </summary>
        public String CodeResult { get; set; }
        /// <summary>
        /// Código De Respuesta De La Adquirente
        /// </summary>
        public String ResponseCode { get; set; }
        /// <summary>
        /// Descripción De Código De Respuesta De La Adquirente
        /// </summary>
        public String ResponseCodeDescription { get; set; }
        /// <summary>
        /// Número De Autorización Asignado Por La Adquirente
        /// </summary>
        public String AuthorizationNumber { get; set; }
        /// <summary>
        /// Mensaje De Respuesta
        /// </summary>
        public String ResponseMessage { get; set; }
        /// <summary>
        /// Indica Si La Transacción Fue Realizada por EMV
        /// </summary>
        public Boolean IsEMVTransaction { get; set; }
        /// <summary>
        /// Indica Si La Transacción Fue Por Tarjeta
        /// </summary>
        public Boolean IsBankCard { get; set; }
        /// <summary>
        /// Número Serial Del Pinpad
        /// </summary>
        public String PinpadSerialNumber { get; set; }
        /// <summary>
        /// Llave de Transporte Ensamblada (TPK)
        /// </summary>
        public Byte[] TransportKey { get; set; }
        /// <summary>
        /// KCV de la TPK
        /// </summary>
        public Byte[] KCVTransportKey { get; set; }
        /// <summary>
        /// Key Serial Number Del Pinpad
        /// </summary>
        public String KeySerialNumber { get; set; }
        /// <summary>
        /// Next System Trace Audit NumberPara El Reverso, Consulta y la cancelación
        /// </summary>
        public Int32 STAN { get; set; }
        /// <summary>
        /// Número De La Tarjeta Ocutado En Los Últimos Cuatro Dígitos
        /// </summary>
        public String PrimaryAccountNumber { get; set; }
        /// <summary>
        /// Nombre Del Usuario Tomado De Pista O De La Base De Datos Del EMV if CandHolderName es nulo Opcion para la puesta en cero del emv
        /// </summary>
        public String CardHolderName { get; set; }
        /// <summary>
        /// Modo De Entrada POS
        /// </summary>
        public int POSEntryMode { get; set; }
        /// <summary>
        /// Pista para envío en la transacción de reverso.
        /// </summary>
        public byte[] Track2 { get; set; }
        /// <summary>
        /// Numero SKU del medio de pago
        /// </summary>
        public String SkuMedioDePago { get; set; }
        /// <summary>
        /// Tags EMV leidos por el Pinpad
        /// </summary>
        public byte[] EMVTags { get; set; }
        /// <summary>
        /// Bloque de encriptación obtenido de la transacción de venta.
        /// </summary>
        public byte[] EncryptionBlock { get; set; }
        /// <summary>
        /// Free text set by callers; nothing in this class reads it.
        /// </summary>
        public String TransactionStatus { get; set; }
        /// <summary>
        /// Numero de Ticket
        /// </summary>
        public String NoTicket { get; set; }
        public Int32 StrNetMgmtInfCode { get; set; }
        public String OriginalDataElemet { get; set; }
        public String InformationCode { get; set; }
        public byte[] InitialPINEncryptionKey { get; set; }
        /// <summary>
        /// KCV de la PPK
        /// </summary>
        public byte[] KCVInitialPINEncryptionKey { get; set; }
        /// <summary>
        /// Identificación Del Aplicativo Del Lector De Tarjetas.
        /// </summary>
        public String ApliactionIdentifier { get; set; }
        /// <summary>
        /// Kept apart from Ticket: ConvertToResponse appends only Ticket entries, never these.
        /// </summary>
        public Dictionary<String, String> Tags { get; set; }
        /// <summary>
        /// Ticket
        /// </summary>
        public Dictionary<String, String> Ticket { get; set; }
        /// <summary>
        /// Builds the text in a fixed order, five named fields and then every Ticket pair, each
        /// ending in '|'. With ResponseCode "00", AuthorizationNumber "123456" and everything else
        /// null, it returns
        /// ResponseCode:00|NoAutorization:123456|ResponseMessage:|ResponseCodeDescription:|requestAdditionalInformation:False|.
        /// </summary>
        public string ConvertToResponse()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // A null ResponseCode is reported as 99, while the other null fields become empty
                // text, so a result whose code was never set still carries a code.
                sb.Append("ResponseCode:").Append(ResponseCode ?? "99").Append("|");
                sb.Append("NoAutorization:").Append(AuthorizationNumber ?? String.Empty).Append("|");
                sb.Append("ResponseMessage:").Append(ResponseMessage ?? String.Empty).Append("|");
                sb.Append("ResponseCodeDescription:").Append(ResponseCodeDescription ?? String.Empty).Append("|");
                // Appending the bool false writes False with a capital F, from Boolean.ToString;
                // this field never varies.
                sb.Append("requestAdditionalInformation:").Append(false).Append("|");
                // A null Ticket adds nothing. Entries follow the dictionary's enumeration order,
                // and keys and values are written as they are.
                if (Ticket != null)
                    foreach (var items in Ticket)
                        sb.Append(items.Key).Append(":").Append(items.Value).Append("|");
            }
            catch (Exception)
            {

                throw;
            }

            return sb.ToString();
        }
    }
}
