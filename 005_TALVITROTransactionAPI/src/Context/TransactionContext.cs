using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TALVITRO.TransactionAPI.Context
{
    /// <summary>
    /// Define el contexto de la transacción, permite identificar la referencia del create, ticket, monto y campos adicionales de entrada entre otros datos.
    /// </summary>
    public class TransactionContext
    {
        public string Reference { get; set; }

        /// <summary>
        /// Código de procesamiento, corresponde a la operativa. No puede ser vacío ni nulo.
        /// </summary>
        /// <remarks>
        /// Codigos :  FIRST (consulta), SECON(pago), VOUCH(No exfressa valor a cobrar), RVSAL(reversos)
        /// No debe ser nulo ni vacío.
        ///</remarks>
        public string ProccesCode { get; set; }


        /// <summary>
        /// Número de ticket que identifica la transacción.
        /// </summary>
        public int NoTicket { get; set; }
        /// <summary>
        /// Monto en moneda default de la transacción.
        /// Para operaciones de pagos o reversos el monto debe ser mayor a cero.
        /// </summary>
        public decimal Amount { get; set; }
        /// <summary>
        /// Monto adicional o impuestos en moneda default de la transacción.
        /// Para operaciones de pagos o reversos el monto debe ser mayor a cero.
        /// </summary>
        public decimal AdditionalAmount { get; set; }
        /// <summary>
        /// Llave/Valor con los campos solicitados y entregados cuando en la respuesta de la consulta de deuda así se le indique.
        /// </summary>
        /// <remarks> "campoGenericoEntradaClave" , "campoGenericoEntradaValor"  Campo GEN1 Se retorna valor en numero de contrato que se envio para la sulta de deuda.</remarks>
        public Dictionary<string, string> PrivateData { get; set; }

        public TransactionResult Result { get; set; }

        /// <summary>
        /// Regresa el contexto formateado como string
        /// </summary>
        public override string ToString()
        {
            // This string is the request payload sent to the switch: "Key:Value|" pairs, parsed
            // back on the other side by splitting on '|' and ':'.
            var s = new StringBuilder();

            // A null Reference or ProccesCode appends nothing, giving "Reference:|".
            s.Append("Reference:").Append(Reference).Append("|");
            s.Append("ProccesCode:").Append(ProccesCode).Append("|");
            s.Append("NoTicket:").Append(NoTicket).Append("|");
            // Decimals are written with a dot, whatever the machine's regional settings.
            s.Append("Amount:").Append(Amount.ToString(CultureInfo.InvariantCulture)).Append("|");
            s.Append("AdditionalAmount:").Append(AdditionalAmount.ToString(CultureInfo.InvariantCulture)).Append("|");
            if (PrivateData != null)
            {
                // A null dictionary value makes Trim throw. Keys or values containing ':' or '|'
                // would break the field framing.
                foreach (var item in this.PrivateData)
                {
                    // Dictionary entries are written flat after the fixed fields, with no prefix,
                    // so a key equal to a fixed field name duplicates it.
                    s.Append(item.Key.Trim()).Append(":").Append(item.Value.Trim()).Append("|");
                }
            }
            return s.ToString();
        }


    }
}
