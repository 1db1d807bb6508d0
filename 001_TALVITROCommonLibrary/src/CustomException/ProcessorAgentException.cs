/*
 * An exception type that logs itself: every constructor creates a Logger and writes an entry, so
 * merely constructing one leaves a log line even if it is never thrown. The two severity
 * constructors store an ExceTipoSeveridad, turn it into a Spanish title through GetTitulo, and
 * choose warning or error level from it. The other constructors always log as errors and leave the
 * severity unset.
 */
using System;

using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using TALVITRO.CommonLibrary.Helpers;

namespace TALVITRO.CommonLibrary.CustomException
{
    public class ProcessorAgentException : Exception
    {
        /// <summary>
        /// Set only by the two severity constructors; the others leave it at the enum's default
        /// value.
        /// </summary>
        ExceTipoSeveridad _Severidad { get; set; }
        /// <summary>
        /// Log and Warning share Advertencia, while ErrorBd, ErrorController, ErrorEncrypter and
        /// any value not listed all fall to Error.
        /// </summary>
        private String GetTitulo
        {
            get
            {
                switch (_Severidad)
                {
                    case ExceTipoSeveridad.ErrorApp:
                        return "Error De Aplicativo";
                    case ExceTipoSeveridad.ErrorConnection:
                        return "Error De Comunicación";
                    case ExceTipoSeveridad.ErrorBd:
                    case ExceTipoSeveridad.ErrorController:
                    case ExceTipoSeveridad.ErrorEncrypter:
                        return "Error";
                    case ExceTipoSeveridad.ErrorSevere:
                        return "Error - Comunicarse Con Soporte Técnico";
                    case ExceTipoSeveridad.Log:
                    case ExceTipoSeveridad.Warning:
                        return "Advertencia";
                    case ExceTipoSeveridad.InfoIncomplete:
                        return "Información incompleta";
                    case ExceTipoSeveridad.Informative:
                        return "Información";
                    default:
                        return "Error";

                }
            }
        }
        /// <summary>
        /// Constructor for Manejo de Exception:
        /// </summary>            
        public ProcessorAgentException() { (new Logger() as ILog).LogError(this.ToString()); }
        public ProcessorAgentException(string Message) : base(Message) { (new Logger() as ILog).LogError(Message); }
        /// <summary>
        /// Concatenating InnerException uses its ToString, so the inner message and stack trace
        /// land in the log. A null inner exception gives just the message and a dash.
        /// </summary>
        public ProcessorAgentException(string Message, System.Exception InnerException) : base(Message, InnerException) { (new Logger() as ILog).LogError(Message + "-" + InnerException); }
        protected ProcessorAgentException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { (new Logger() as ILog).LogError(Info + "-" + Context); }
        public ProcessorAgentException(string mensajeError, Exception innerException, ExceTipoSeveridad severidad, params string[] strValue)
            : base(mensajeError, innerException)
        {
            ILog oLog = new Logger();
            _Severidad = severidad;
            StringBuilder msjLog = new StringBuilder();
            // Joins the extra values, each followed by one space, into the last dash-separated
            // part of the entry.
            foreach (string s in strValue)
            {
                msjLog.Append(s).Append(" ");
            }
            // Informative, Warning and InfoIncomplete go to LogWarning; every other severity, Log
            // included, goes to LogError.
            if (severidad == ExceTipoSeveridad.Informative ||
                severidad == ExceTipoSeveridad.Warning ||
                severidad == ExceTipoSeveridad.InfoIncomplete)
                oLog.LogWarning(String.Format("{0}-{1}-{2}-{3}",
                 this.GetTitulo, mensajeError, innerException, msjLog));
            else
                oLog.LogError(String.Format("{0}-{1}-{2}-{3}",
                     this.GetTitulo, mensajeError, innerException, msjLog));

        }
        /// <summary>
        /// Same as the constructor above but with no inner exception, and a null strValue array is
        /// skipped rather than iterated. For ("Fallo", Warning, "a", "b") the log gets the warning
        /// Advertencia-Fallo-a b with a trailing space.
        /// </summary>
        public ProcessorAgentException(string mensajeError, ExceTipoSeveridad severidad, params string[] strValue)
            : base(mensajeError)
        {
            ILog oLog = new Logger();
            _Severidad = severidad;
            StringBuilder msjLog = new StringBuilder("");
            if (strValue != null)
                foreach (string s in strValue)
                {
                    msjLog.Append(s).Append(" ");
                }
            if (severidad == ExceTipoSeveridad.Informative ||
                severidad == ExceTipoSeveridad.Warning ||
                severidad == ExceTipoSeveridad.InfoIncomplete)
                oLog.LogWarning(String.Format("{0}-{1}-{2}", this.GetTitulo,
                    mensajeError, msjLog.ToString()));
            else
                oLog.LogError(String.Format("{0}-{1}-{2}", this.GetTitulo,
                    mensajeError, msjLog.ToString()));

        }
    }
}
