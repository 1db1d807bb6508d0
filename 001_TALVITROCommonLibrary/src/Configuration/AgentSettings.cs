/*
 * Describes the agent's configuration as an XmlSerializer model. Each property binds to one
 * attribute of an AgentSettings element, so loading the XML fills every field in one step, and any
 * attribute left out stays null, false or zero. Timeouts and ports are kept as text, so whoever
 * uses them must parse them and handle bad values. The two address properties store the attribute
 * text unchanged and pass it through Crypto.DecryptString on every read, so callers see the output
 * of that call and never the stored text.
 */
using System;

using System.Xml;
using System.Xml.Serialization;
using TALVITRO.CommonLibrary.Helpers;




namespace TALVITRO.CommonLibrary.Configuration
{
    /// <summary>
    /// AgentSettings
    /// </summary>
    [XmlRoot(ElementName = "AgentSettings")]
    public class AgentSettings
    {
        /// <summary>
        /// Time out que espera el Agente para leer los datos finales del Pinpad.
        /// </summary>
        [XmlAttribute(AttributeName = "PinpadTimeOut")]
        public String PinpadTimeOut { get; set; }
        /// <summary>
        /// Puerto COM Del Pinpad.
        /// </summary>
        [XmlAttribute(AttributeName = "PinpadCOMPort")]
        public String PinpadCOMPort { get; set; }
        /// <summary>
        /// duración máxima del tiempo que permanecerá bloqueado mientras espera a que se libere
        /// espacio en el almacenamiento intermedio para Send(String, Int32, String).
        /// </summary>
        [XmlAttribute(AttributeName = "TALVITROSendTimeOut")]
        public String TALVITROSendTimeOut { get; set; }
        /// <summary>
        /// Tienpo máximo de espera para realizar la conexión con la Plataforma.
        /// </summary>
        [XmlAttribute(AttributeName = "TALVITROTimeOut")]
        public String TALVITROTimeOut { get; set; }
        /// <summary>
        /// duración máxima del tiempo que Socket.Receive(Byte[], Int32, SocketFlags) de bloques
        /// antes de esperar los datos está disponible.
        /// </summary>
        [XmlAttribute(AttributeName = "TALVITROReceiveTimeOut")]
        public String TALVITROReceiveTimeOut { get; set; }
        /// <summary>
        /// IP De La Plataforma.
        /// </summary>
        [XmlAttribute(AttributeName = "TALVITROIp")]
        public String TALVITROIp {
            // Runs Crypto.DecryptString on each read rather than once at load, so reading the
            // property repeatedly repeats the call. XmlSerializer also reads this getter when it
            // writes the object back out, so the attribute it writes is the getter's output.
            get {return Crypto.DecryptString(_TALVITROIp);}
            // Stores the value as given; nothing is checked or transformed until the getter runs.
            set { this._TALVITROIp = value; }
        }
        /// <summary>
        /// Backing text for TALVITROIp, exactly as it came from the XML attribute or the setter.
        /// Being private, XmlSerializer does not serialize it on its own.
        /// </summary>
        String _TALVITROIp;
        /// <summary>
        /// Puerto De La Plataforma.
        /// </summary>
        [XmlAttribute(AttributeName = "TALVITROPort")]
        public String TALVITROPort { get; set; }
        /// <summary>
        /// Timeout para realizar la conexión con la adquirente.
        /// </summary>
        [XmlAttribute(AttributeName = "AdquirenteTimeOut")]
        public String AdquirenteTimeOut { get; set; }
        /// <summary>
        /// duración máxima del tiempo que Socket.Receive(Byte[], Int32, SocketFlags) de bloques
        /// antes de esperar los datos está disponible.
        /// </summary>
        [XmlAttribute(AttributeName = "AdquirenteReceiveTimeOut")]
        public String AdquirenteReceiveTimeOut { get; set; }
        /// <summary>
        /// duración máxima del tiempo que permanecerá bloqueado mientras espera a que se libere
        /// espacio en el almacenamiento intermedio para Send(String, Int32, String).
        /// </summary>
        [XmlAttribute(AttributeName = "AdquirenteSendTimeOut")]
        public String AdquirenteSendTimeOut { get; set; }
        /// <summary>
        /// IP Del Adquirente.
        /// </summary>
        [XmlAttribute(AttributeName = "AdquirenteIp")]
        public String AdquirenteIp {
            // Same read path as TALVITROIp: each access runs Crypto.DecryptString on the stored
            // text.
            get {return Crypto.DecryptString(_AdquirenteIp);}
            set {this._AdquirenteIp = value;}
        }
        /// <summary>
        /// Backing text for AdquirenteIp as it was set; it is reachable only through the property.
        /// </summary>
        String _AdquirenteIp;
        /// <summary>
        /// Puerto Del Adquirente.
        /// </summary>
        [XmlAttribute(AttributeName = "AdquirentePort")]
        public String AdquirentePort { get; set; }
        /// <summary>
        /// Número del Agente del Cliente.
        /// </summary>
        [XmlAttribute(AttributeName = "NoAgente")]
        public String NoAgente { get; set; }
        /// <summary>
        /// Número Del Operador del Agente.
        /// </summary>
        [XmlAttribute(AttributeName = "Operador")]
        public String Operador { get; set; }
        /// <summary>
        /// Número dela tienda
        /// </summary>
        [XmlAttribute(AttributeName = "Tienda")]
        public String Tienda { get; set; }
        /// <summary>
        /// Número del Grupo de Agentes
        /// </summary>
        [XmlAttribute(AttributeName = "Grupo")]
        public String Grupo { get; set; }
        /// <summary>
        /// Número del Terminal del Pinpad
        /// </summary>
        [XmlAttribute(AttributeName = "IdTerminal")]
        public String IdTerminal { get; set; }
        /// <summary>
        /// Bound to its own attribute, separate from Operador above. The two are read and stored
        /// independently, so setting one leaves the other unchanged.
        /// </summary>
        [XmlAttribute(AttributeName = "Operdaor")]
        public String Operdaor { get; set; }
        /// <summary>
        /// Identificador Internacional
        /// </summary>
        [XmlAttribute(AttributeName = "InternationalID")]
        public String InternationalID { get; set; }
        /// <summary>
        /// Numero De Afiliacion Asociado a LLAVEMP
        /// </summary>
        [XmlAttribute(AttributeName = "NoAfiliacion")]
        public String NoAfiliacion { get; set; }
        /// <summary>
        /// Codigo De Moneda
        /// </summary>
        [XmlAttribute(AttributeName = "CurrencyCode")]
        public String CurrencyCode { get; set; }
        /// <summary>
        /// Nameacepace donde se encuentran los commandos a ejecutar.
        /// </summary>
        [XmlAttribute(AttributeName = "NameSpaceCommand")]
        public String NameSpaceCommand { get; set; }
        /// <summary>
        /// Intervalo de tiempo entre intentos de sincronización de la base de datos de reversos
        /// </summary>
        [XmlAttribute(AttributeName = "BatchReversalInterval")]
        public Int32 BatchReversalInterval { get; set; }
        /// <summary>
        /// XmlSerializer parses bool attributes as xs:boolean, so only true, false, 1 or 0 load.
        /// Any other text makes deserialization fail, and so does a non-integer
        /// BatchReversalInterval.
        /// </summary>
        [XmlAttribute(AttributeName = "BatchReversalEnable")]
        public Boolean BatchReversalEnable { get; set; }
        /// <summary>
        /// Indica si el agente envía el código SKU del cliente del agente en los mensajes enviadoa a la plataforma
        /// </summary>
        [XmlAttribute(AttributeName = "SkuClientEnable")]
        public Boolean SkuClientEnable { get; set; }
        /// <summary>
        /// Plain text with no link to SkuClientEnable inside this class; any pairing between the
        /// two is up to the code that reads them.
        /// </summary>
        [XmlAttribute(AttributeName = "NameParameterSkuClient")]
        public String NameParameterSkuClient { get; set; }
        /// <summary>
        /// SKU del agente del Client en ambiente de consulta.
        /// </summary>
        [XmlAttribute(AttributeName = "SkuConsulta")]
        public String SKUConsulta { get; set; }
        /// <summary>
        /// Taken straight from the attribute, with no parsing or check of its format.
        /// </summary>
        [XmlAttribute(AttributeName = "Version")]
        public String Version { get; set; }
    }
}
