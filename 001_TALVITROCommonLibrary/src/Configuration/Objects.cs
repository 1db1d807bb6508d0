/*
 * Maps the agent's XML configuration onto plain classes for XmlSerializer, reads a product mapping
 * file into attribute dictionaries, and keeps everything in one lazily created
 * ConfigurationAgentSettings. The first access to Instance builds that object, and its constructor
 * calls Load. Load deserializes the main Config file and hands it to StoreDataInCache, which
 * copies it into typed properties and also loads the product list; Load then reads the
 * response-code file. Every file path is built from the entry assembly's folder plus appSettings
 * keys. Any failure while loading propagates to whoever called Instance or Load.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using TALVITRO.CommonLibrary.Configuration;
using TALVITRO.CommonLibrary.Entities;

namespace TALVITRO.CommonLibrary.Configuration
{
    /// <summary>
    /// Every attribute here is kept as text; nothing in this file converts or checks these values.
    /// </summary>
    [XmlRoot(ElementName = "ConfigurationLog")]
    public class ConfigurationLog
    {
        [XmlAttribute(AttributeName = "IsLoggerEnable")]
        public string IsLoggerEnable { get; set; }

        [XmlAttribute(AttributeName = "LogFilesPath")]
        public string LogFilesPath { get; set; }

        [XmlAttribute(AttributeName = "LogImpersonate")]
        public string LogImpersonate { get; set; }

        [XmlAttribute(AttributeName = "LogImpersonateUser")]
        public string LogImpersonateUser { get; set; }

        [XmlAttribute(AttributeName = "LogImpersonateDomainName")]
        public string LogImpersonateDomainName { get; set; }

        [XmlAttribute(AttributeName = "LogImpersonatePwd")]
        public string LogImpersonatePwd { get; set; }
    }

    /// <summary>
    /// TcpPort, InactivityTimeOut and the two bool attributes are typed, so XmlSerializer rejects
    /// the whole Config when they hold text it cannot convert, such as a bool other than true,
    /// false, 1 or 0.
    /// </summary>
    [XmlRoot(ElementName = "ConfigurationSocketListener")]
    public class ConfigurationSocketListener
    {
        [XmlAttribute(AttributeName = "IPAddress")]
        public string IPAddress { get; set; }

        [XmlAttribute(AttributeName = "TcpPort")]
        public int TcpPort { get; set; }

        [XmlAttribute(AttributeName = "InactivityTimeOut")]
        public int InactivityTimeOut { get; set; }

        [XmlAttribute(AttributeName = "ConnectionTimeOut")]
        public string ConnectionTimeOut { get; set; }

        [XmlAttribute(AttributeName = "ConnectionString")]
        public string ConnectionString { get; set; }

        [XmlAttribute(AttributeName = "IsMessageEncript")]
        public bool IsMessageEncript { get; set; }

        [XmlAttribute(AttributeName = "ExistsCharacterEndMessage")]
        public bool ExistsCharacterEndMessage { get; set; }

        [XmlAttribute(AttributeName = "MessageTimeOut")]
        public string MessageTimeOut { get; set; }

        [XmlAttribute(AttributeName = "MaxMessagesInQueue")]
        public string MaxMessagesInQueue { get; set; }
    }

    /// <summary>
    /// XmlRoot names matter only when a class is the document root; nested elements take their
    /// names from the XmlElement attribute on the owning property.
    /// </summary>
    [XmlRoot(ElementName = "Command")]
    public class Command
    {
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }
    }

    [XmlRoot(ElementName = "InitialCommand")]
    public class InitialCommand
    {
        [XmlElement(ElementName = "Command")]
        public List<Command> Command { get; set; }
    }

    /// <summary>
    /// Describes one transaction: its Name and ProccesCode, the IsBank flag, the Command lists
    /// under InitialCommand and FinishCommand, and its product parameters.
    /// </summary>
    [XmlRoot(ElementName = "Transaction")]
    public class Transaction
    {
        [XmlElement(ElementName = "InitialCommand")]
        public InitialCommand InitialCommand { get; set; }

        [XmlAttribute(AttributeName = "ProccesCode")]
        public string ProccesCode { get; set; }

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "IsBank")]
        public bool IsBank { get; set; }

        [XmlElement(ElementName = "FinishCommand")]
        public FinishCommand FinishCommand { get; set; }

        [XmlElement(ElementName = "ProductDefinition")]
        public ProductDefinition ProductDefinition { get; set; }
    }

    [XmlRoot(ElementName = "FinishCommand")]
    public class FinishCommand
    {
        [XmlElement(ElementName = "Command")]
        public List<Command> Command { get; set; }
    }

    [XmlRoot(ElementName = "parameter")]
    public class Parameter
    {
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "IsMappable")]
        public bool IsMappable { get; set; }
    }

    [XmlRoot(ElementName = "settings")]
    public class Settings
    {
        [XmlElement(ElementName = "parameter")]
        public List<Parameter> Parameter { get; set; }
    }

    [XmlRoot(ElementName = "ProductDefinition")]
    public class ProductDefinition
    {
        [XmlElement(ElementName = "settings")]
        public Settings Settings { get; set; }
    }

    [XmlRoot(ElementName = "TransactionInfo")]
    public class TransactionInfo
    {
        [XmlElement(ElementName = "Transaction")]
        public List<Transaction> Transaction { get; set; }
    }

    /// <summary>
    /// Root of the main file read by Load; StoreDataInCache reads AgentSettings field by field, so
    /// a missing AgentSettings element makes it throw.
    /// </summary>
    [XmlRoot(ElementName = "Config")]
    public class Config
    {
        [XmlElement(ElementName = "AgentSettings")]
        public AgentSettings AgentSettings { get; set; }

        [XmlElement(ElementName = "ConfigurationLog")]
        public ConfigurationLog ConfigurationLog { get; set; }

        [XmlElement(ElementName = "ConfigurationSocketListener")]
        public ConfigurationSocketListener ConfigurationSocketListener { get; set; }

        [XmlElement(ElementName = "TransactionInfo")]
        public TransactionInfo TransactionInfo { get; set; }
    }

    public class ConfigProducts
    {
        /// <summary>
        /// Builds one dictionary per child of every MappingProducts element anywhere in the file,
        /// keyed by attribute name. Children without attributes, such as comments, still add an
        /// empty dictionary, so entries need not share the same keys.
        /// </summary>
        public static List<Dictionary<string, string>> GetProductsList(string path)
        {
            List<Dictionary<string, string>> ret = new List<Dictionary<string, string>>();
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // With no resolver, external resources referenced by the file are not fetched
                // while loading.
                doc.XmlResolver = null;
                doc.Load(path);
                System.Xml.XmlNodeList list = doc.GetElementsByTagName("MappingProducts");

                for (int i = 0; i < list.Count; i++)
                    foreach (System.Xml.XmlNode node in list[i].ChildNodes)
                    {
                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        if (node.Attributes != null)
                            foreach (System.Xml.XmlAttribute attr in node.Attributes)
                            {
                                // Monto is parsed and reformatted with the invariant culture, so
                                // "10.50" becomes "10.5" and "1e3" becomes "1000"; a value that is
                                // not a number throws FormatException, which leaves the method.
                                if (attr.Name == "Monto")
                                    dict.Add(attr.Name, double.Parse(attr.Value, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                else
                                    dict.Add(attr.Name, attr.Value);
                            }
                        ret.Add(dict);
                    }
            }
            catch (Exception)
            {
                throw;
            }
           
            return ret;
        }
    }

    /// <summary>
    /// Process-wide settings object; only Instance creates it, and it stays cached until Clear is
    /// called.
    /// </summary>
    public class ConfigurationAgentSettings
    {
        // Fields

        protected static ConfigurationAgentSettings instance = null;
        protected static readonly Object padlock = new Object();
        protected ConfigurationAgentSettings()
        {
            Load();
        }

        /// <summary>
        /// Reads the files into this same object; a file that cannot be read leaves the values it
        /// had.
        /// </summary>
        public void Load()
        {
            // The parts are joined with no separator added, so PathConfig must supply the
            // separators on both sides of the folder name.
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + System.Configuration.ConfigurationSettings.AppSettings["PathConfig"] + System.Configuration.ConfigurationSettings.AppSettings["NameConfig"];
            try {
                XmlSerializer deserializer = new XmlSerializer(typeof(Config));
                using (System.IO.FileStream reader = new System.IO.FileStream(path, System.IO.FileMode.Open))
                {
                    System.Xml.XmlReader r = System.Xml.XmlReader.Create(reader);
                    // The properties are filled before the response codes are read, so if the
                    // second file fails, these values are already replaced.
                    this.StoreDataInCache((Config)deserializer.Deserialize(r));                    
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            try
            {
                // The response-code file sits in the same PathConfig folder, under the name in
                // NameResponseCode.
                path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + System.Configuration.ConfigurationSettings.AppSettings["PathConfig"] + System.Configuration.ConfigurationSettings.AppSettings["NameResponseCode"];
                XmlSerializer deserializer = new XmlSerializer(typeof(ResponseCode));
                using (System.IO.FileStream reader = new System.IO.FileStream(path, System.IO.FileMode.Open))
                {
                    System.Xml.XmlReader r = System.Xml.XmlReader.Create(reader);
                    this.ResponseCode = (ResponseCode)deserializer.Deserialize(r);
                }
            }
            catch (System.Exception)
            {
                throw;
            }            
        }

        /// <summary>
        /// Double-checked locking: the unlocked test skips the lock once the object exists, and the
        /// test inside the lock stops two threads that both saw null from each loading. If the
        /// constructor throws, instance stays null and the next access tries again.
        /// </summary>
        public static ConfigurationAgentSettings Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (padlock)
                    {
                        if (instance == null)
                        {
                            instance = new ConfigurationAgentSettings();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Drops the shared reference, so the next Instance call builds a new object and rereads
        /// the files. Anyone still holding this object can use it: only the fields reset here are
        /// cleared, while timeouts, config, ListProducts and the rest keep their values.
        /// </summary>
        public void Clear()
        {
            instance = null;
            this.PinpadTimeOut = 0;
            this.PinpadCOMPort = null;
            this.TALVITROIp = null;
            this.TALVITROPort = 0;
            this.AdquirenteIp = null;
            this.AdquirentePort = 0;
            this.Version = null;
        }

        private void StoreDataInCache(Config confiIn)
        {
            try
            {
                // int.Parse uses the current culture and throws on null, non-numeric text or
                // values beyond Int32, so each numeric setting must be a plain integer. Properties
                // are assigned in order, so a failure part way leaves the earlier ones already
                // updated.
                this.PinpadTimeOut = int.Parse(confiIn.AgentSettings.PinpadTimeOut);
                this.PinpadCOMPort = confiIn.AgentSettings.PinpadCOMPort;

                TALVITROSendTimeOut = int.Parse(confiIn.AgentSettings.TALVITROSendTimeOut);
                TALVITROReceiveTimeOut = int.Parse(confiIn.AgentSettings.TALVITROReceiveTimeOut);

                this.TALVITROIp = confiIn.AgentSettings.TALVITROIp;
                this.TALVITROPort = int.Parse(confiIn.AgentSettings.TALVITROPort);

                AdquirenteSendTimeOut = int.Parse(confiIn.AgentSettings.AdquirenteSendTimeOut);
                AdquirenteReceiveTimeOut = int.Parse(confiIn.AgentSettings.AdquirenteReceiveTimeOut);

                this.AdquirenteIp = confiIn.AgentSettings.AdquirenteIp;
                this.AdquirentePort = int.Parse(confiIn.AgentSettings.AdquirentePort);

                this.NoAgente = confiIn.AgentSettings.NoAgente;
                this.NoAfiliacion = confiIn.AgentSettings.NoAfiliacion;
                this.Operdaor = confiIn.AgentSettings.Operdaor;
                IdTerminal = confiIn.AgentSettings.IdTerminal;
                Tienda = confiIn.AgentSettings.Tienda;
                Grupo = confiIn.AgentSettings.Grupo;
                InternationalID = confiIn.AgentSettings.InternationalID;

                Version = confiIn.AgentSettings.Version;
                NameSpaceCommand = confiIn.AgentSettings.NameSpaceCommand;

                // config is set before the product file is read, so it holds the new data even if
                // loading products then fails.
                this.config = confiIn;

                try
                {
                    // The product file path is built like the main one, from PathConfig plus the
                    // name in PathProducto.
                    string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + System.Configuration.ConfigurationSettings.AppSettings["PathConfig"] + System.Configuration.ConfigurationSettings.AppSettings["PathProducto"];
                    this.ListProducts = ConfigProducts.GetProductsList(path);
                }
                catch (Exception)
                {
                    throw;
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        public int PinpadTimeOut { get; set; }
        public string PinpadCOMPort { get; set; }
        public int TALVITROSendTimeOut { get; set; }
        public int TALVITROReceiveTimeOut { get; set; }
        public string TALVITROIp { get; set; }
        public int TALVITROPort { get; set; }
        public int AdquirenteSendTimeOut { get; set; }
        public int AdquirenteReceiveTimeOut { get; set; }
        public string AdquirenteIp { get; set; }
        public int AdquirentePort { get; set; }     
        public string Tienda { get; set; }
        public string Grupo { get; set; }

        public string NoAgente { get; set; }
        public string NoAfiliacion { get; set; }
        public string Operdaor { get; set; }
        public string IdTerminal { get; set; }
        public byte[] InitialPINEncryptionKey { get; set; }
        public string KSNDatainit { get; set; }
        public string InternationalID { get; set; }
        public string Version{ get; set; }
        public string NameSpaceCommand{ get; set; }

        public Config config { get; set; }
        public List<Dictionary<string, string>> ListProducts { get; set; }
        public ResponseCode ResponseCode { get; set; }
    }
}
