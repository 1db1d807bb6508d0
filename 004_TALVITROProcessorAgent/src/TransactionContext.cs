/*
 * Turns a pipe-delimited key:value request into a transaction context. It parses the pairs into
 * dictionaryData, matches ProccesCode against the configured transactions, fills amount, ticket,
 * reference and client fields, and for non-bank transactions resolves a SKU. The SKU comes either
 * straight from a configured request key or from matching the request against the product list.
 * The (configuration, DataDll) constructor tolerates missing optional keys and an unknown code;
 * the (DataDll, configuration) one requires ProccesCode, Reference, NoTicket and Amount and throws
 * ProcessorAgentException otherwise. GetCommands later builds the pin pad commands by reflection
 * from the matched transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.PinPad;
using TALVITRO.CommonLibrary.Configuration;
using System.Globalization;
using System.Reflection;
using TALVITRO.CommonLibrary.CustomException;

namespace TALVITRO.ProcessorAgent
{
    public class TransactionContext:AbstractTransactionContext
    {
        /// <summary>
        /// Set only by the two parameterized constructors; after the parameterless one it is null,
        /// and GetCommands and SKU lookup read it.
        /// </summary>
        private ConfigurationAgentSettings _configuration;

        public TransactionContext()
        { }
        public TransactionContext(ConfigurationAgentSettings configuration, string DataDll)
        {
            _configuration = configuration;            
            dictionaryData = new Dictionary<string, string>();
            
            // TrimEnd drops trailing pipes, so A:1|B:2| yields no empty item. Splitting on the
            // first colon keeps later colons in the value: Reference:ab:c gives key Reference,
            // value ab:c. An item with no colon makes data[1] throw IndexOutOfRangeException, and
            // a repeated key makes Add throw ArgumentException.
            foreach (string item in DataDll.TrimEnd('|').Split('|'))
            {
                string[] data = item.Split(new[] { ':' }, 2);

                dictionaryData.Add(data[0], data[1]);
            }

            // Throws KeyNotFoundException when the request has no ProccesCode; the key must be
            // spelled exactly this way.
            ProcessingCode = dictionaryData["ProccesCode"];
            // Takes the first configured transaction with an equal code; when none matches,
            // TransactionID and IsBankCard keep their defaults.
            TransactionInfo = _configuration.config.TransactionInfo.Transaction.Find(x => x.ProccesCode == ProcessingCode);
            if (TransactionInfo != null)
            {
                // The configured Name must equal a TransactionType member name, or Enum.Parse
                // throws ArgumentException.
                TransactionID = (TransactionType)Enum.Parse(typeof(TransactionType), TransactionInfo.Name);
                IsBankCard = TransactionInfo.IsBank;
            }

            if (dictionaryData.ContainsKey("Amount"))
            {
                // Invariant culture: 12.50 parses as 12.50 on any machine, and 12,50 parses as
                // 1250 because the comma is read as a thousands separator.
                Amount = decimal.Parse(dictionaryData["Amount"], CultureInfo.InvariantCulture);
            }

            if (dictionaryData.ContainsKey("AdditionalAmount"))
            {
                // AdditionalAmount is read the same way.
                AdditionalAmount = decimal.Parse(dictionaryData["AdditionalAmount"], CultureInfo.InvariantCulture);
            }

            if (dictionaryData.ContainsKey("NoTicket"))
            {
                // int.Parse uses the current culture and throws FormatException on non-numeric
                // text.
                NoTicket = int.Parse(dictionaryData["NoTicket"]);
            }

            if (dictionaryData.ContainsKey("Llavero"))
            {
                IdCliente = dictionaryData["Llavero"];
            }

            if (dictionaryData.ContainsKey("Reference"))
            {
                Referencia = dictionaryData["Reference"];
                // In this constructor CurrencyCode is set only when Reference is present.
                CurrencyCode = _configuration.config.AgentSettings.CurrencyCode;
            }

            if (dictionaryData.ContainsKey("Message"))
            {
                Message = dictionaryData["Message"];
            }

            if (TransactionInfo != null)
            {
                if (!TransactionInfo.IsBank)
                {
                    // With SkuClientEnable on, the SKU is the raw value of the request key named
                    // by NameParameterSkuClient; if that key is missing, SkuServicio stays unset
                    // here.
                    if (_configuration.config.AgentSettings.SkuClientEnable)
                    {
                        if (dictionaryData.ContainsKey(_configuration.config.AgentSettings.NameParameterSkuClient))
                        {
                            SkuServicio = dictionaryData[_configuration.config.AgentSettings.NameParameterSkuClient];
                        }
                    }
                    else
                    {
                        // Otherwise the product list is searched only when every configured
                        // product parameter appears in the request.
                        if (validateParameter(dictionaryData))
                        {
                            SkuServicio = GetSku(dictionaryData, _configuration.ListProducts);
                        }
                    }
                }
            }
        }

        public TransactionContext(string DataDll, ConfigurationAgentSettings configuration)
        {
            try
            {
                _configuration = configuration;
                dictionaryData = new Dictionary<string, string>();

                foreach (string item in DataDll.TrimEnd('|').Split('|'))
                {
                    string[] data = item.Split(new[] { ':' }, 2);

                    dictionaryData.Add(data[0], data[1]);
                }

                // validateInfo either returns true or throws, so this block always runs when
                // execution gets past the check.
                if (validateInfo(dictionaryData))
                {
                    ProcessingCode = dictionaryData["ProccesCode"];

                    TransactionInfo = _configuration.config.TransactionInfo.Transaction.Find(x => x.ProccesCode == dictionaryData["ProccesCode"]);
                    if (TransactionInfo != null)
                    {
                        TransactionID = (TransactionType)Enum.Parse(typeof(TransactionType), TransactionInfo.Name);
                        IsBankCard = TransactionInfo.IsBank;
                    }
                    else
                    {
                        // An unknown code throws here and is wrapped by the catch at 550.
                        throw new ProcessorAgentException("ProccesCode - No Found", ExceTipoSeveridad.Informative, dictionaryData["ProccesCode"]);
                    }
                    // Amount is guaranteed present by validateInfo, so no key check is needed.
                    Amount = decimal.Parse(dictionaryData["Amount"], CultureInfo.InvariantCulture);

                   

                    if (dictionaryData.ContainsKey("AdditionalAmount"))
                    {
                        AdditionalAmount = decimal.Parse(dictionaryData["AdditionalAmount"], CultureInfo.InvariantCulture);
                    }
                    NoTicket = int.Parse(dictionaryData["NoTicket"]);
                    Referencia = dictionaryData["Reference"];

                    if (dictionaryData.ContainsKey("Llavero"))
                    {
                        IdCliente = dictionaryData["Llavero"];
                    }
                    
                    CurrencyCode = _configuration.config.AgentSettings.CurrencyCode;
                    if (!TransactionInfo.IsBank)
                    {
                        if (_configuration.config.AgentSettings.SkuClientEnable)
                        {
                            if (dictionaryData.ContainsKey(_configuration.config.AgentSettings.NameParameterSkuClient))
                            {
                                SkuServicio = dictionaryData[_configuration.config.AgentSettings.NameParameterSkuClient];
                            }
                            else
                            {
                                // Unlike the other constructor, a missing SKU key throws here.
                                throw new ProcessorAgentException("SKU - No Found", ExceTipoSeveridad.Informative, _configuration.config.AgentSettings.NameParameterSkuClient);
                            }
                        }
                        else
                        {
                            if (validateParameter(dictionaryData))
                            {
                                SkuServicio = GetSku(dictionaryData, _configuration.ListProducts);
                            }
                        }
                        
                    }
                }
            }
            catch (ProcessorAgentException ex)
            {
                // Only ProcessorAgentException is wrapped, with the raw request as data; parse
                // errors such as FormatException propagate unwrapped.
                throw new ProcessorAgentException("No se genero el contexto", ex, ExceTipoSeveridad.ErrorApp, DataDll);
            }
        }

        /// <summary>
        /// Builds the start commands from TransactionInfo.InitialCommand. Each name is resolved in
        /// the NameSpaceCommand namespace, and names that do not resolve are skipped. Each type is
        /// constructed with PinPadManager.MainTransport as its only argument. TransactionInfo must
        /// be non-null.
        /// </summary>
        public override List<IPinPadCommand> GetCommands()
        {
            List<IPinPadCommand> list = new List<IPinPadCommand>();

            foreach (Command command in TransactionInfo.InitialCommand.Command)
            {
                Type commandType = FindType(_configuration.NameSpaceCommand + "." + command.Name);
                if (commandType != null)
                {
                    // The as cast yields null for a type that does not implement IPinPadCommand,
                    // and that null is still added.
                    IPinPadCommand newCommand = Activator.CreateInstance(commandType, TALVITRO.ProcessorAgent.PinPad.PinPadManager.MainTransport) as IPinPadCommand;
                    list.Add(newCommand);
                }
            }
            return list;
        }

        /// <summary>
        /// Type.GetType with a name that has no assembly part searches only the calling assembly
        /// and the core library. The fallback scans every loaded assembly in load order and returns
        /// the first match, or null when none has the type.
        /// </summary>
        public static Type FindType(string qualifiedTypeName)
        {
            Type t = Type.GetType(qualifiedTypeName);

            if (t != null)
            {
                return t;
            }
            else
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = a.GetType(qualifiedTypeName);
                    if (t != null)
                        return t;
                }

                return null;
            }
        }
        /// <summary>
        /// Returns the products that contain every pattern key with an equal, case-sensitive value;
        /// extra product keys are ignored, and an empty pattern matches every product. Pattern
        /// {Monto:50, Status:True} matches {SKU:X, Monto:50, Status:True} but not a product with
        /// Monto:50.0.
        /// </summary>
        public static Dictionary<string, string>[] SearchList(List<Dictionary<string, string>> ProductsList, Dictionary<string, string> searchPattern)
        {
            return ProductsList
                .FindAll(
                    t =>
                    {
                        bool verify = true;
                        foreach (var kvp in searchPattern)
                        {
                            if (!t.ContainsKey(kvp.Key) || !t[kvp.Key].Equals(kvp.Value))
                            {
                                verify = false;
                                break;
                            }
                        }
                        return verify;
                    }
                ).ToArray();
        }

        /// <summary>
        /// Same as the start commands but read from FinishCommand, and each command receives the
        /// transaction result before being returned.
        /// </summary>
        public override List<IPinPadCommand> GetCommands(TransactionResult lTransactionResult)
        {
            List<IPinPadCommand> list = new List<IPinPadCommand>();

            foreach (Command command in TransactionInfo.FinishCommand.Command)
            {
                Type commandType = FindType(_configuration.NameSpaceCommand + "." + command.Name);
                if (commandType != null)
                {
                    IPinPadCommand newCommand = Activator.CreateInstance(commandType, TALVITRO.ProcessorAgent.PinPad.PinPadManager.MainTransport) as IPinPadCommand;
                    newCommand.SetTransactionResult(lTransactionResult);
                    list.Add(newCommand);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns an empty string for every context.
        /// </summary>
        public string ConvertToResponse()
        {
            return string.Empty;
        }

        /// <summary>
        /// Throws on an empty dictionary or on the first missing key, checked in the order
        /// ProccesCode, Reference, NoTicket, Amount. The catch replaces that exception with a
        /// generic ValidateInfo one, so the caller does not learn which key was missing.
        /// </summary>
        private bool validateInfo(Dictionary<string, string> dictionary)
        {
            bool isValid = false;

            try
            {
                if (dictionary.Count == 0)
                {
                    throw new ProcessorAgentException("ValidateInfo - 0 ", ExceTipoSeveridad.Informative);
                }
                else
                {
                    if (!dictionary.ContainsKey("ProccesCode"))
                    {
                        throw new ProcessorAgentException("ValidateInfo - ProccesCode",ExceTipoSeveridad.Informative);
                    }
                    if (!dictionary.ContainsKey("Reference"))
                    {
                        throw new ProcessorAgentException("ValidateInfo - Reference", ExceTipoSeveridad.Informative);
                    }
                    if (!dictionary.ContainsKey("NoTicket"))
                    {
                        throw new ProcessorAgentException("ValidateInfo - NoTicket", ExceTipoSeveridad.Informative);
                    }
                    if (!dictionary.ContainsKey("Amount"))
                    {
                        throw new ProcessorAgentException("ValidateInfo - Amount", ExceTipoSeveridad.Informative);
                    }

                    isValid = true;
                }
            }
            catch (ProcessorAgentException ex)
            {
                throw new ProcessorAgentException("ValidateInfo", ExceTipoSeveridad.Informative);
            }
            return isValid;
        }

        /// <summary>
        /// True only when every configured parameter name is a request key, and false when the
        /// definition has no Settings. With 3 configured parameters and 2 present, count is 2, not
        /// 3, so the result is false.
        /// </summary>
        private bool validateParameter(Dictionary<string, string> dictionaryItems)
        {
            bool isValid;
            int count = 0;
            if (TransactionInfo.ProductDefinition.Settings == null)
            {
                return false;
            }
            int ParameterExcepted = TransactionInfo.ProductDefinition.Settings.Parameter.Count;
            try
            {
                foreach (Parameter item in TransactionInfo.ProductDefinition.Settings.Parameter)
                {

                    if (dictionaryItems.ContainsKey(item.Name))
                    {
                        count += 1;
                    }
                }

                isValid = count == ParameterExcepted;
            }
            catch (Exception)
            {
                throw;
            }
            return isValid;
        }

        /// <summary>
        /// Copies the request and renames Amount to a normalized Monto. It drops AdditionalAmount,
        /// NoTicket, Reference and Password, adds Status True, removes non-mappable parameters,
        /// then searches ListProducts. If nothing matches, it retries with Monto 0, and returns the
        /// SKU of the first match or an empty string.
        /// </summary>
        private string GetSku(Dictionary<string, string> items, List<Dictionary<string, string>> ListProducts)
        {
            string sku = string.Empty;
            Dictionary<string, string> dicTemp = new Dictionary<string, string>();

            try
            {
                foreach (KeyValuePair<string, string> pair in items)
                {
                    dicTemp.Add(pair.Key, pair.Value);
                }

                if (dicTemp.ContainsKey("Amount"))
                {
                    // The double round trip normalizes the amount: 50.00 becomes 50 and 12.50
                    // becomes 12.5, so product list Monto values must use this short form to
                    // match.
                    dicTemp.Add("Monto", double.Parse(dicTemp["Amount"], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                    dicTemp.Remove("Amount");
                }

                if (dicTemp.ContainsKey("AdditionalAmount"))
                {
                    dicTemp.Remove("AdditionalAmount");
                }

                if (dicTemp.ContainsKey("NoTicket"))
                {
                    dicTemp.Remove("NoTicket");
                }
                if (dicTemp.ContainsKey("Reference"))
                {
                    dicTemp.Remove("Reference");
                }

                if (dicTemp.ContainsKey("Password"))
                {
                    dicTemp.Remove("Password");
                }
                // Add throws ArgumentException if the request already has a Status key; that
                // exception is not caught by the ProcessorAgentException handler.
                dicTemp.Add("Status", "True");

                dicTemp = ClearDictionary(dicTemp);

                Dictionary<string, string>[] rowCollection = SearchList(ListProducts, dicTemp);

                if (rowCollection.Length == 0)
                {
                    //Buscar con Monto 0
                    dicTemp["Monto"] = double.Parse("0", CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                    // The retry finds products priced at 0 when no product has the exact amount.
                    rowCollection = SearchList(ListProducts, dicTemp);
                }
                //si no se encuentra ninguna coincidencia envia vacio tal cual se hacia anteriormente.
                if (rowCollection.Length != 0)
                {
                    //coloca el primer resultado del listado que cumplio con todos los parámetros.
                    Dictionary<string, string> item = rowCollection[0];
                    if (item.ContainsKey("SKU"))
                    {
                        sku = item["SKU"];
                    }
                }

                dicTemp = null;
            }
            catch (ProcessorAgentException ex)
            {
                throw new ProcessorAgentException("No se genero el obtuvo el Sku", ex, ExceTipoSeveridad.ErrorApp, string.Empty);
            }
            return sku;
        }

        /// <summary>
        /// Removes request keys whose configured Parameter has IsMappable false. Keys with no
        /// configured parameter, such as ProccesCode, stay in and must also match product rows. It
        /// iterates a ToList snapshot because removing entries while enumerating the dictionary
        /// would throw. Any exception is swallowed and the dictionary is returned as modified so
        /// far.
        /// </summary>
        private Dictionary<string, string> ClearDictionary(Dictionary<string, string> items)
        {
            try
            {
                foreach (KeyValuePair<string, string> item in items.ToList())
                {
                    Parameter parameter = TransactionInfo.ProductDefinition.Settings.Parameter.Find(x => x.Name == item.Key);
                    if (parameter != null && !(parameter.IsMappable))
                    {
                        items.Remove(parameter.Name);
                    }
                }
            }
            catch (Exception)
            {

            }
            return items;
        }
    }
}
