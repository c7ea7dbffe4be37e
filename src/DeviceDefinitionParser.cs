/*
 * Turns encrypted XML device definitions into objects and Windows Workflow rule sets: device
 * category, countries, circuit types, modes, display settings with their validation and
 * presentation rules, serial number rules, translations and byte-level encoding definitions. Most
 * queries fetch a Base64 string from the data-access object, decrypt it with the shared static IV
 * and key, check it against a named schema, parse it with LINQ to XML and then walk the tree by
 * circuit type, mode and mode attribute. Rule text written with dotted tokens and single quotes is
 * converted by SubstituteTokens and compiled by a RuleParser bound to the caller's Type. Per-block
 * counters in _rulesInSet stay on the instance and set encoding rule priorities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Workflow.Activities.Rules;
using System.Diagnostics.CodeAnalysis;
using System.Workflow.Activities;

using Encore.DI;
using Encore.Auditor;
using Encore.DAL.Interface;
using Encore.BL.Interface;
using Encore.BL.Infrastructure;
using Encore.Encryption;
using Encore.Exception;
using Encore.DataContainers.Prescription;
using Encore.BL.Validation.Interface;
using Encore.Logger;
using Microsoft.Practices.EnterpriseLibrary.Validation;

using Compression;

using System.Reflection;
using System.Globalization;

using Rule = System.Workflow.Activities.Rules.Rule;

namespace Encore.BL.DeviceDefinition.Parser
{
    internal class DeviceDefinitionParser
    {
        /// <summary>
        /// Resolved by name from the DI container when the instance is created, before the
        /// constructor body runs, so the constructor can already use it. The constructor and every
        /// Load method read their data through it.
        /// </summary>
        IDeviceDefinitionDataAccess _deviceDefinitionDataAccess = (IDeviceDefinitionDataAccess)DIContext.GetObject("DeviceDefinitionDataAccess");

        /// <summary>
        /// Counts, per block Id, how many encoding rules have received a priority so far.
        /// PopulateEncodingBlock seeds a new Id with 0, and PopulateEncodingDefinition increments
        /// the count before each Setting, SettingAppend or SettingAppendCRC rule. The dictionary is
        /// never cleared, so counts keep growing across included definitions and across later calls
        /// on the same instance.
        /// </summary>
        Dictionary<string, int> _rulesInSet = new Dictionary<string, int>();

        /// <summary>
        /// Optional-feature names that RemoveUnsupportGroups checks each display group's
        /// OptionalFeatureRequired against. The constructor replaces this initial empty list.
        /// </summary>
        IList<string> _supportedGroups = new List<string>();

        /// <summary>
        /// Pairs of definition token and C# text, applied in list order by SubstituteTokens and
        /// filled in the constructor.
        /// </summary>
        List<KeyValuePair<string, string>> _mappings;

        /// <summary>
        /// Set by PopulateEncodingBlock to the Id of the most recent block whose Id was new to
        /// _rulesInSet.
        /// </summary>
        string _topLevelBlockId = string.Empty;

        /// <summary>
        /// Initialization vector given to every Decryptor created in the Load methods. It is
        /// static, so all instances share it.
        /// </summary>
        internal static byte[] s_IV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Key passed to every Decrypt call in the Load methods. Like s_IV, it is static and shared
        /// by all instances.
        /// </summary>
        internal static byte[] s_key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceDefinitionParser()
        {
            // Rule text in the definitions is written with these dotted words and single quotes.
            // No key occurs inside another key, so the replacement order does not change the
            // result. For example, "A .GTE. 4 .AND. B .NEQ. 'x'" becomes A >= 4 && B != "x".
            _mappings = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("'", "\""),
                new KeyValuePair<string, string>(".LT.", "<"),
                new KeyValuePair<string, string>(".GT.", ">"),
                new KeyValuePair<string, string>(".GTE.", ">="),
                new KeyValuePair<string, string>(".LTE.", "<="),
                new KeyValuePair<string, string>(".AND.", "&&"),
                new KeyValuePair<string, string>(".OR.", "||"),
                new KeyValuePair<string, string>(".EQ.", "=="),
                new KeyValuePair<string, string>(".BINAND.", "&"),
                new KeyValuePair<string, string>(".BINOR.", "|"),
                new KeyValuePair<string, string>(".NEQ.", "!=")
            };

            // Read once here, so RemoveUnsupportGroups works from this list for the life of the
            // instance.
            _supportedGroups = _deviceDefinitionDataAccess.GetCurrentSupportedGroups();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the device category for a given device
        /// </summary>
        /// <param name="model">The model of the device</param>
        /// <returns>A DeviceCategory enum value</returns>
        public DeviceCategory GetDeviceCategory(string model)
        {
            // Starts empty, so a missing Category attribute falls through the switch below to
            // UNKNOWN.
            string deviceCategoryString = string.Empty;

            // Root element of the decrypted and validated definition. The category is one of its
            // own attributes.
            XElement xml = LoadDeviceDefinitionXML(model);

            if (xml.Attribute("Category") != null)
            {
                deviceCategoryString = xml.Attribute("Category").Value;
            }

            DeviceCategory deviceCategory = DeviceCategory.UNKNOWN;

            // Matching ignores case through ToUpper, so "Vent" gives VENT. Any other value,
            // including empty, leaves UNKNOWN. Only these two names are recognised here, while
            // ProcessPrescriptionDefinition uses Enum.Parse instead.
            switch (deviceCategoryString.ToUpper())
            {
                case "SLEEP":
                    deviceCategory = DeviceCategory.SLEEP;
                    break;
                case "VENT":
                    deviceCategory = DeviceCategory.VENT;
                    break;
            }

            return deviceCategory;
        }

        /// <summary>
        /// Returns the supported countries of a given device
        /// </summary>
        /// <param name="model">The model of the device</param>
        /// <returns>A list of country codes</returns>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "Unkown")]
        public List<CountryParameter> GetCountryInformation(string model)
        {
            // Loaded and schema-checked for every call; nothing is cached between queries.
            XElement xml = LoadDeviceDefinitionXML(model);

            List<CountryParameter> countries = new List<CountryParameter>();
            CountryParameter param;

            // Country elements are looked for only among the root's grandchildren; deeper ones are
            // not read.
            foreach (XElement element in xml.Elements())
            {
                foreach (XElement country in element.Elements("Country"))
                {
                    param = new CountryParameter();

                    // Only Code and Supported are accepted, and any other attribute aborts the
                    // whole call. Supported goes through Convert.ToBoolean, which accepts true or
                    // false in any case and throws FormatException for other text.
                    foreach (XAttribute att in country.Attributes())
                    {
                        switch (att.Name.ToString())
                        {
                            case "Code":
                                param.CountryCode = att.Value;
                                break;
                            case "Supported":
                                param.Supported = Convert.ToBoolean(att.Value);
                                break;
                            default:
                                throw new EncoreNetException("Unknown country parameter attribute: " + att.Name);
                        }
                    }

                    // One entry is added per Country element, in document order. Repeated codes
                    // are kept as separate entries.
                    countries.Add(param);
                }
            }

            return countries;
        }

        /// <summary>
        /// Returns the serial number validation of a given device. If the device's SerialNumberRequired tag is set to false, String.Empty is always returned here.
        /// </summary>
        /// <param name="model">The model of the device</param>
        /// <returns>The serial number validation for this device.</returns> 
        public string GetSerialNumberType(string model)
        {
            string serialNumberType;

            XElement xml = LoadDeviceDefinitionXML(model);

            // An absent attribute gives an empty string rather than null, so callers can test it
            // with IsNullOrEmpty.
            if (xml.Attribute("SerialNumberType") != null)
            {
                serialNumberType = xml.Attribute("SerialNumberType").Value;
            }
            else
            {
                serialNumberType = string.Empty;
            }

            return serialNumberType;
        }

        /// <summary>
        /// Defines the device settings, validation rules and presentation rules for the given device definition
        /// </summary>
        /// <param name="type">The type of the obj containing the device definition settings</param>
        /// <param name="model">The model of the device</param>
        /// <param name="circuitType">The circuit type of the device</param>
        /// <param name="mode">The mode of the device</param>
        /// <param name="modeAttribute">The mode attribute of the device</param>
        /// <returns>A DeviceUIPrescriptionDefinition containing the device's settings, validation rules and presentation rules</returns>
        public DeviceUIPrescriptionDefinition GetDeviceDefinition(Type type, string model, string circuitType, string mode, string modeAttribute)
        {
            // The public overload always includes presentation rules. GetDeviceValidationRules
            // passes false to skip them.
            return this.GetDeviceDefinition(type, model, circuitType, mode, modeAttribute, true);
        }

        /// <summary>
        /// Defines the device validation rules for the given device definition
        /// </summary>
        /// <param name="type">The type of the obj containing the device definition settings</param>
        /// <param name="model">The model of the device</param>
        /// <param name="circuitType">The circuit type of the device</param>
        /// <param name="mode">The mode of the device</param>
        /// <param name="modeAttribute">The mode attribute of the device</param>
        /// <returns>A RuleSet containing the device's settings validation rules</returns>
        public RuleSet GetDeviceValidationRules(Type type, string model, string circuitType, string mode, string modeAttribute)
        {
            // Builds the full definition without presentation rules and keeps only its validation
            // set. By then that set also holds the rules CreateRulesFromSettings derives from the
            // display settings.
            DeviceUIPrescriptionDefinition duipd = this.GetDeviceDefinition(type, model, circuitType, mode, modeAttribute, false);

            RuleSet deviceValidationRules = duipd.DeviceValidationRules;

            return deviceValidationRules;
        }

        /// <summary>
        /// Defines the serial number validation for the given serial number validation definition
        /// </summary>
        /// <param name="type">The type of the obj containing the serial number validation settings</param>
        /// <param name="serialNumberType">The serial number type of the device (from the definition xml's SerialNumberType tag)</param>
        /// <returns>A RuleSet containing the device's settings serial number validation rule</returns>
        public RuleSet GetSerialNumberValidationRules(Type type, string serialNumberType)
        {
            // An unknown or empty serial number type gives a placeholder element with no children.
            // The loops below then add nothing, and an empty RuleSet comes back.
            XElement xml = LoadSerailNumberValidationXML(serialNumberType);

            // The RuleType wraps the target type and its parse substitutions. The parser built
            // from it compiles condition and statement text against that type.
            RuleType ruleTypeObject = new RuleType(type);

            RuleSet returnRuleSet = new RuleSet();

            //Parser to parse the conditional rules.
            RuleParser ruleParserVar = new RuleParser(ruleTypeObject.Type, ruleTypeObject.ParseSubstitutions);

            if (xml == null) { return returnRuleSet; }

            // Takes every ValidationRule under every ValidationRules element anywhere in the
            // document, with no filtering by circuit type or mode.
            var xmlValidations = xml.Descendants("ValidationRules").Select(children => new { ValidationRules = children.Descendants("ValidationRule") });

            foreach (var it in xmlValidations)
            {
                foreach (var temp in it.ValidationRules)
                {
                    // Set default values
                    string ruleId = string.Empty;
                    string condition = string.Empty;
                    // thenStatement stays empty, so a rule does nothing when its condition holds.
                    string thenStatement = string.Empty;
                    string elseStatement = string.Empty;

                    foreach (XAttribute att in temp.Attributes())
                    {
                        switch (att.Name.ToString())
                        {
                            case "Id":
                                ruleId = att.Value;
                                break;

                            case "Condition":
                                // Dotted tokens in the condition are converted before parsing; for
                                // example, "Length .EQ. 10" becomes "Length == 10".
                                condition = SubstituteTokens(att.Value);
                                break;
                        }
                    }

                    // Create the error message if the condition was not met.
                    elseStatement = "AddValidationError(\"" + ruleId + "\")";

                    var validationRue = new Rule(ruleId, ruleParserVar.ParseCondition(condition),
                                                ruleParserVar.ParseStatementList(thenStatement),
                                                ruleParserVar.ParseStatementList(elseStatement));
                    // All serial number rules share priority 0, unlike encoding rules, which get
                    // descending priorities.
                    validationRue.Priority = 0;

                    returnRuleSet.Rules.Add(validationRue);

                }
            }

            return returnRuleSet;
        }

        /// <summary>
        /// Gets the circuit types supported by a device.
        /// </summary>
        /// <param name="model">The model of the device to get the units for.</param>
        /// <returns>A string list of supported circuit types.</returns>
        public List<string> GetCircuitTypes(string model)
        {
            List<string> circuitTypes = new List<string>();

            XElement xml = LoadDeviceDefinitionXML(model);

            // Only DeviceDefinition children of the root are searched, at any depth below them.
            // Every CircuitType found adds its Id, and duplicates are kept.
            foreach (XElement element in xml.Elements("DeviceDefinition"))
            {
                foreach (XElement descendant in element.Descendants())
                {
                    if (descendant.Name == "CircuitType")
                    {
                        circuitTypes.Add(descendant.Attribute("Id").Value);
                    }
                }
            }

            return circuitTypes;
        }

        /// <summary>
        /// Gets the unit mode attributes the given device
        /// </summary>
        /// <param name="model">The model of the unit to get the modes for.</param>
        /// <param name="circuitType">The circuit type of the unit to get the modes for.</param>
        /// <param name="mode">The mode of the unit to get the mode attributes for.</param>
        /// <returns>A string list of supported unit modes</returns>
        public List<string> GetUnitModeAttributes(string model, string circuitType, string mode)
        {
            XElement xml = LoadDeviceDefinitionXML(model);

            List<string> comfortSettings = new List<string>();

            foreach (XElement element in xml.Elements("DeviceDefinition"))
            {
                foreach (XElement descendant in element.Descendants())
                {
                    // Descendants come in document order, so the first CircuitType with the
                    // requested Id is used. The break at the end of this block stops the search of
                    // this DeviceDefinition there.
                    if (descendant.Name == "CircuitType" && descendant.Attribute("Id").Value == circuitType)
                    {
                        foreach (XElement subDescendant in descendant.Descendants())
                        {
                            // For each Mode under that circuit whose Id matches, only its first
                            // ModeAttribute descendant is recorded, because of the inner break.
                            // For example, two matching Mode elements whose first attributes are
                            // "Std" and "Plus" give ["Std", "Plus"].
                            if (subDescendant.Name == "Mode" && subDescendant.Attribute("Id").Value == mode)
                            {
                                foreach (XElement attributeDescendant in subDescendant.Descendants())
                                {
                                    if (attributeDescendant.Name == "ModeAttribute")
                                    {
                                        comfortSettings.Add(attributeDescendant.Attribute("Id").Value);

                                        //break once the unit's comfortsetting has been found
                                        break;
                                    }
                                }
                            }
                        }

                        //break once the circuit has been found
                        break;
                    }
                }
            }

            return comfortSettings;
        }

        /// <summary>
        /// Gets the unit modes for each device
        /// </summary>
        /// <param name="model">The model of the unit to get the modes for.</param>
        /// <returns>A Dictionary of supported model modes and their translations</returns>
        public Dictionary<string, string> GetUnitModes(string model)
        {
            XElement xml = LoadDeviceDefinitionXML(model);

            Dictionary<string, string> modes = new Dictionary<string, string>();

            // Labels follow the calling thread's UI culture through GetTranslations.
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            Dictionary<string, string> translations = GetTranslations(culture);


            foreach (XElement element in xml.Elements("DeviceDefinition"))
            {
                // Because of the break at the end of this loop body, only the first descendant of
                // each DeviceDefinition element is searched for Mode elements, at any depth
                // beneath it.
                foreach (XElement cType in element.Descendants())
                {
                    foreach (XElement dmode in cType.Descendants())
                    {
                        if (dmode.Name == "Mode")
                        {
                            string id = dmode.Attribute("Id").Value;

                            // The first occurrence of a mode Id wins, and later duplicates are
                            // skipped. An Id with no translation entry is labelled with itself;
                            // for example, "CPAP" maps to "CPAP".
                            if (!modes.ContainsKey(id))
                            {
                                string translation = string.Empty;
                                if (!translations.TryGetValue(id, out translation))
                                {
                                    translation = id;
                                }
                                modes.Add(id, translation);
                            }
                        }
                    }
                    break;
                }
            }

            return modes;
        }

        /// <summary>
        /// Gets the unit modes for the given circuit type of a device
        /// </summary>
        /// <param name="model">The model of the unit to get the mode for.</param>
        /// <param name="circuitType">The circuit type of the unit to get the mode for.</param>
        /// <returns>A string list of supported circuit type modes.</returns>
        public List<string> GetUnitModes(string model, string circuitType)
        {
            List<string> modes = new List<string>();

            XElement xml = LoadDeviceDefinitionXML(model);

            foreach (XElement element in xml.Elements("DeviceDefinition"))
            {
                foreach (XElement cType in element.Descendants())
                {
                    // Only the first CircuitType with the given Id is searched, because of the
                    // break below.
                    if (cType.Name == "CircuitType" && cType.Attribute("Id").Value == circuitType)
                    {
                        foreach (XElement dmode in cType.Descendants())
                        {
                            // The Contains check keeps the result free of repeated mode Ids while
                            // preserving document order.
                            if (dmode.Name == "Mode" && !modes.Contains(dmode.Attribute("Id").Value))
                            {
                                modes.Add(dmode.Attribute("Id").Value);
                            }
                        }

                        //break once a circuittype has been found
                        break;
                    }
                }
            }

            return modes;
        }

        /// <summary>
        /// Gets the unit model numbers the given device
        /// </summary>
        /// <param name="model">The model of the unit to get the mode for.</param>
        /// <returns>A string list of model number and descriptions.</returns>
        public List<string> GetUnitModelNumbers(string model)
        {
            XElement xml = LoadDeviceDefinitionXML(model);

            List<string> modelNumbers = new List<string>();

            foreach (XElement element in xml.Elements())
            {
                // Collects the text content of each UnitModelNumber element that is a grandchild
                // of the root. Attributes are not read, and duplicates are kept.
                foreach (XElement descendant in element.Elements("UnitModelNumber"))
                {
                    modelNumbers.Add(descendant.Value);
                }
            }

            return modelNumbers;
        }

        /// <summary>
        /// Gets the supported transport types of the device
        /// </summary>
        /// <param name="model">The model of the device to get the supported transport types for.</param>
        /// <returns>A list of supported supported transport types.</returns>
        public List<string> GetSupportedTransportTypes(string model)
        {
            XElement xml = LoadDeviceDefinitionXML(model);

            List<string> transportTypes = new List<string>();

            foreach (XElement element in xml.Elements())
            {
                // Same shape as GetUnitModelNumbers: the text of each TransportType grandchild of
                // the root, with duplicates kept.
                foreach (XElement descendant in element.Elements("TransportType"))
                {
                    transportTypes.Add(descendant.Value);
                }
            }

            return transportTypes;
        }

        /// <summary>
        /// Gets the encoding definition for the specified transport type.
        /// </summary>
        /// <param name="type">The type of the obj containing the encoding parameters</param>
        /// <param name="model">The model of the device to get the encoding definition for.</param>
        /// <param name="circuitType">The circuit type of the device to get the encoding definition for.</param>
        /// <param name="mode">The mode of the device to get the encoding definition for.</param>
        /// <param name="modeAttribute">The comfort setting of the device to get the encoding definition for.</param>
        /// <param name="transportType">The transport type to get the encoding definition for.</param>
        /// <returns>The encoding definition for this device/circuitType/mode/modeAttribute/transportType.</returns>
        public EncodingDefinition GetEncodingDefinition(Type type, string model, string circuitType, string mode, string modeAttribute, string transportType)
        {
            XElement xml = LoadDeviceDefinitionXML(model);

            // Versions are keyed by transport type. For example, an Encoding element with
            // TransportType "Card", MajorVersion "2" and MinorVersion "1" gives "Card" -> ("2",
            // "1"), and PopulateEncodingDefinition then loads that encoding document.
            Dictionary<string, KeyValuePair<string, string>> encodingVersions = GetSupportedEncodings(xml, circuitType, mode, modeAttribute);

            if (encodingVersions.ContainsKey(transportType) == false)
            {
                throw new EncoreNetException("Unable to find encoding definition for Transport Type " + transportType + " Suitable for Device " + model
                    + " Circuit Type " + circuitType + " Mode " + mode + " with Comfort Setting " + modeAttribute + ".", MethodBase.GetCurrentMethod().DeclaringType);
            }

            return this.PopulateEncodingDefinition(type, transportType, encodingVersions[transportType].Key, encodingVersions[transportType].Value);
        }

        /// <summary>
        /// Gets the supported encoding definition names for the specified       
        /// device/circuitType/mode/modeAttribute combination.
        /// </summary>        
        /// <param name="model">The model of the device to get the configuration parameters for.</param>
        /// <param name="circuitType">The circuit type of the device to get the configuration parameters for.</param>
        /// <param name="mode">The mode of the device to get the configuration parameters for.</param>
        /// <param name="modeAttribute">The comfort setting of the device to get the configuration parameters for.</param>
        /// <returns>A list of configuration parameter names for this device/circuitType/mode/modeAttribute.</returns>
        public List<string> GetSupportedConfigurationParameters(string model, string circuitType, string mode, string modeAttribute)
        {
            XElement xml = LoadDeviceDefinitionXML(model);

            IDictionary<string, ConfigurationParamter> configParamters = GetSupportedConfigParameters(xml, circuitType, mode, modeAttribute);
            // Only the names, which are the dictionary keys, are returned.
            // GetSupportedConfigurationParameterObjects returns the full objects.
            return new List<string>(configParamters.Keys);
        }

        /// <summary>
        /// Gets the supported encoding definition objects for the specified       
        /// device/circuitType/mode/modeAttribute combination.
        /// </summary>        
        /// <param name="model">The model of the device to get the configuration parameters for.</param>
        /// <param name="circuitType">The circuit type of the device to get the configuration parameters for.</param>
        /// <param name="mode">The mode of the device to get the configuration parameters for.</param>
        /// <param name="modeAttribute">The comfort setting of the device to get the configuration parameters for.</param>
        /// <returns>A list of configuration parameter objects for this device/circuitType/mode/modeAttribute.</returns>
        public IDictionary<string, ConfigurationParamter> GetSupportedConfigurationParameterObjects(string model, string circuitType, string mode, string modeAttribute)
        {
            XElement xml = LoadDeviceDefinitionXML(model);

            // Returns the dictionary built by GetSupportedConfigParameters directly, keyed by
            // parameter name.
            IDictionary<string, ConfigurationParamter> configParamters = GetSupportedConfigParameters(xml, circuitType, mode, modeAttribute);
            return configParamters;
        }

        /// <summary>
        /// Gets the encoding definition for the specified transport type and configuration parameter.
        /// </summary>
        /// <param name="type">The type of the obj containing the encoding parameters</param>
        /// <param name="model">The model of the device to get the encoding definition for.</param>
        /// <param name="circuitType">The circuit type of the device to get the encoding definition for.</param>
        /// <param name="mode">The mode of the device to get the encoding definition for.</param>
        /// <param name="modeAttribute">The comfort setting of the device to get the encoding definition for.</param>
        /// <param name="transportType">The transport type to get the encoding definition for.</param>
        /// <param name="configurationParameter">The configuration parameter to get the encoding definition for.</param>
        /// <returns>The encoding definition for this device/circuitType/mode/modeAttribute/transportType.</returns>
        public EncodingDefinition GetEncodingDefinition(Type type, string model, string circuitType, string mode, string modeAttribute, string transportType, string configurationParameter)
        {
            EncodingDefinition encodingDefinition;

            // The name "Prescription", in any case, is reserved. It selects the device's own
            // Encoding versions through the six-argument overload. Any other name is looked up
            // among the ConfigurationParameter elements of the matching Mode.
            if (string.Compare("Prescription", configurationParameter, true) == 0)
            {
                encodingDefinition = GetEncodingDefinition(type, model, circuitType, mode, modeAttribute, transportType);
            }
            else
            {
                XElement xml = LoadDeviceDefinitionXML(model);

                IDictionary<string, ConfigurationParamter> configParamters = GetSupportedConfigParameters(xml, circuitType, mode, modeAttribute);

                ConfigurationParamter configParamter;
                if (configParamters.TryGetValue(configurationParameter, out configParamter) == false)
                {
                    throw new EncoreNetException("Unable to find encoding definition for Transport Type " + transportType + " Suitable for Device " + model
                        + " Circuit Type " + circuitType + " Mode " + mode + " with Comfort Setting " + modeAttribute + "for configuration parameter " + configurationParameter +
                        ".", MethodBase.GetCurrentMethod().DeclaringType);
                }

                // The parameter's own major and minor versions choose which encoding document of
                // the given transport type is loaded.
                encodingDefinition = PopulateEncodingDefinition(type, transportType, configParamter.MajorVersion, configParamter.MinorVersion);
            }

            return encodingDefinition;
        }

        /// <summary>
        /// Gets the translation strings
        /// </summary>
        /// <returns>A dictionary with the key (as set in definition) and translated string.</returns>
        public Dictionary<string, string> GetTranslations(CultureInfo culture)
        {
            //set default language
            string language;

            // Chooses the language attribute to read from the culture name. "fr-CA" gives "fr-ca",
            // and any other name containing "fr" gives "fr". zh-CN, zh-CHS and zh-SG give "zh",
            // and other Chinese cultures give "en". nn-NO and nb-NO give "nb", and other names
            // ending in "no" give "en". Names containing pt-BR give "pt-br". Any other name uses
            // its first two letters in lower case; for example, "de-DE" gives "de".
            if (culture.Name.Contains("fr"))
            {
                language = culture.Name == "fr-CA" ? "fr-ca" : culture.Name.Substring(0, 2).ToLower();
            }
            else if (culture.Name.StartsWith("zh", StringComparison.InvariantCultureIgnoreCase))
            {
                if (culture.Name == "zh-CN" || culture.Name == "zh-CHS" || culture.Name == "zh-SG")
                {
                    language = culture.Name.Substring(0, 2).ToLower();
                }
                else
                {
                    language = "en";
                }
            }
            else if (culture.Name.EndsWith("no", StringComparison.InvariantCultureIgnoreCase))
            {
                if (culture.Name.ToLower() == "nn-no" || culture.Name.ToLower() == "nb-no")
                {
                    language = "nb";
                }
                else
                {
                    language = "en";
                }
            }
            else if (culture.Name.Contains("pt-BR"))
            {
                language = "pt-br";
            }
            else
            {
                language = culture.Name.Substring(0, 2).ToLower();
            }

            Dictionary<String, String> translations = new Dictionary<string, string>();

            XElement xml = LoadTranslationXML();

            // Each child of the translation root is one entry. Its Id attribute is the key, and
            // its other attributes are language codes, compared in lower case with the language
            // chosen above.
            foreach (XElement e in xml.Elements())
            {
                string id = string.Empty;
                string translation = string.Empty;
                string defaultTranslation = string.Empty;

                foreach (XAttribute att in e.Attributes())
                {
                    switch (att.Name.ToString())
                    {
                        case "Id":

                            id = att.Value;
                            break;
                        default:
                            // Both checks run on every attribute, so the English text is captured
                            // even when another language is chosen.
                            if (language == att.Name.ToString().ToLower())
                            {
                                translation = att.Value;
                            }
                            if ("en" == att.Name.ToString().ToLower())
                            {
                                defaultTranslation = att.Value;
                            }
                            break;

                    }
                }

                // Falls back to English when the chosen language is missing or empty. For example,
                // language "nb" with only en="Pressure" gives "Pressure". If neither is present,
                // the entry maps to an empty string.
                if (translation.Length == 0)
                {
                    translation = defaultTranslation;
                }
                // Add throws ArgumentException when two elements share an Id. An element without
                // an Id is stored under the empty string.
                translations.Add(id, translation);
            }

            return translations;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Substitutes tokens from the device definition xml with their correct code representation.
        /// Used to handle problems with illegal tags in XML.
        /// </summary>
        /// <param name="input">The string containing the tokens to substitute.</param>
        private String SubstituteTokens(String input)
        {
            // Applies each pair to the whole string with String.Replace. For example,
            // "GetIntValue('X') .LTE. 5" becomes GetIntValue("X") <= 5.
            foreach (KeyValuePair<string, string> pair in _mappings)
            {
                input = input.Replace(pair.Key, pair.Value);
            }

            return input;
        }

        /// <summary>
        /// Gets a list of encoding definition strings of version strings.
        /// </summary>
        /// <param name="model">The model of the device to get the encoding definition for.</param>
        /// <param name="circuitType">The circuit type of the device to get the encoding definition for.</param>
        /// <param name="mode">The mode of the device to get the encoding definition for.</param>
        /// <param name="modeAttribute">The comfort setting of the device to get the encoding definition for.</param>
        /// <returns>A dictionary of encoding definitions each includes major and minor version pairs. Keyed by transport type.</returns>
        public Dictionary<string, KeyValuePair<string, string>> GetSupportedEncodings(string model, string circuitType, string mode, string modeAttribute)
        {
            // For callers that have only a model name; loads and validates the definition before
            // reading its encodings.
            XElement xml = LoadDeviceDefinitionXML(model);

            return GetSupportedEncodings(xml, circuitType, mode, modeAttribute);
        }

        /// <summary>
        /// Gets a list of encoding definition strings of version strings.
        /// </summary>
        /// <param name="xml">The XML element containing all device models.</param>
        /// <param name="circuitType">The circuit type of the device to get the encoding definition for.</param>
        /// <param name="mode">The mode of the device to get the encoding definition for.</param>
        /// <param name="modeAttribute">The comfort setting of the device to get the encoding definition for.</param>
        /// <returns>A dictionary of encoding definitions each includes major and minor version pairs. Keyed by transport type.</returns>
        private Dictionary<string, KeyValuePair<string, string>> GetSupportedEncodings(XElement xml, string circuitType, string mode, string modeAttribute)
        {
            Dictionary<string, KeyValuePair<string, string>> encodingDefinitions = new Dictionary<string, KeyValuePair<string, string>>();

            foreach (XElement element in xml.Elements())
            {
                //in Model
                var xmlAssociateEncoding = element.Descendants("Mode").
                                           Where(children => children.Parent.Attribute("Id").Value == circuitType &&
                                                                children.Attribute("Id").Value == mode &&
                                                                children.Element("ModeAttribute").Attribute("Id").Value == modeAttribute).
                                           Select(children => new { DeviceEncoding = children.Descendants("Encoding") }
                                           );


                foreach (var it in xmlAssociateEncoding)
                {

                    foreach (XElement deviceEncoding in it.DeviceEncoding)
                    {
                        string transportType = string.Empty;
                        string major = string.Empty;
                        string minor = string.Empty;

                        // Any of these attributes missing from the element stays an empty string,
                        // so an Encoding without a TransportType is stored under the empty key.
                        foreach (XAttribute att in deviceEncoding.Attributes())
                        {
                            switch (att.Name.ToString())
                            {
                                case "TransportType":
                                    transportType = att.Value;
                                    break;
                                case "MajorVersion":
                                    major = att.Value;
                                    break;
                                case "MinorVersion":
                                    minor = att.Value;
                                    break;
                            }
                        }

                        // Add throws if two matching Encoding elements name the same transport
                        // type, so each transport type may appear only once across the matching
                        // Modes.
                        encodingDefinitions.Add(transportType, new KeyValuePair<string, string>(major, minor));
                    }
                }
            }

            return encodingDefinitions;
        }

        /// <summary>
        /// Gets a list of configuration parameter strings of version strings.
        /// </summary>
        /// <param name="xml">The XML element containing all device models.</param>
        /// <param name="circuitType">The circuit type of the device to get the configuration parameters for.</param>
        /// <param name="mode">The mode of the device to get the configuration parameters for.</param>
        /// <param name="modeAttribute">The comfort setting of the device to get the configuration parameters for.</param>
        /// <returns>A dictionary of configuration parameters each includes major and minor version pairs. Keyed by configuration parameter type.</returns>
        private IDictionary<string, ConfigurationParamter> GetSupportedConfigParameters(XElement xml, string circuitType, string mode, string modeAttribute)
        {
            IDictionary<string, ConfigurationParamter> configParamters = new Dictionary<string, ConfigurationParamter>();

            // Uses the same Mode filter as GetSupportedEncodings, but collects
            // ConfigurationParameter elements instead of Encoding ones.
            foreach (XElement element in xml.Elements())
            {
                //in Model
                var xmlAssociateEncoding = element.Descendants("Mode").
                                           Where(children => children.Parent.Attribute("Id").Value == circuitType &&
                                                                children.Attribute("Id").Value == mode &&
                                                                children.Element("ModeAttribute").Attribute("Id").Value == modeAttribute).
                                           Select(children => new { DeviceEncoding = children.Descendants("ConfigurationParameter") }
                                           );


                foreach (var it in xmlAssociateEncoding)
                {

                    foreach (XElement deviceEncoding in it.DeviceEncoding)
                    {
                        ConfigurationParamter param = new ConfigurationParamter();

                        foreach (XAttribute att in deviceEncoding.Attributes())
                        {
                            switch (att.Name.ToString())
                            {
                                case "Name":
                                    param.Name = att.Value;
                                    break;
                                case "MajorVersion":
                                    param.MajorVersion = att.Value;
                                    break;
                                case "MinorVersion":
                                    param.MinorVersion = att.Value;
                                    break;
                            }
                        }

                        // Entries are keyed by Name, so a repeated parameter name makes Add throw
                        // ArgumentException.
                        configParamters.Add(param.Name, param);
                    }
                }
            }

            return configParamters;
        }

        /// <summary>
        /// Builds an EncodingBlock from one block element's attributes, compared
        /// case-insensitively: ID, BlockSize, ExecutionOrder and ContainerType. Other attributes
        /// are not read.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Int32.TryParse(System.String,System.Int32@)")]
        EncodingBlock PopulateEncodingBlock(XElement block)
        {
            EncodingBlock encodingBlock = new EncodingBlock();

            int blockSize;
            int executionOrder;

            foreach (XAttribute att in block.Attributes())
            {

                // Reset for each attribute. They reach the block only through the TryParse calls
                // below, and TryParse writes 0 when the text is not a number. So BlockSize "abc"
                // gives 0, not -1.
                blockSize = -1;
                executionOrder = -1;

                switch (att.Name.ToString().ToUpperInvariant())
                {
                    case "ID":
                        // The first time a block Id is seen on this instance, its rule counter
                        // starts at 0 and the Id becomes _topLevelBlockId. Later blocks with the
                        // same Id keep counting from where the earlier one stopped. This includes
                        // blocks in included definitions and in later calls.
                        if (!_rulesInSet.ContainsKey(att.Value))
                        {
                            encodingBlock.Id = att.Value;
                            _topLevelBlockId = att.Value;
                            _rulesInSet.Add(_topLevelBlockId, 0);
                        }
                        else
                        {
                            encodingBlock.Id = att.Value;
                        }
                        break;
                    case "BLOCKSIZE":
                        int.TryParse(att.Value, out blockSize);
                        encodingBlock.BlockSize = blockSize;
                        break;
                    case "EXECUTIONORDER":
                        int.TryParse(att.Value, out executionOrder);
                        encodingBlock.ExecutionOrder = executionOrder;
                        break;
                    case "CONTAINERTYPE":
                        encodingBlock.ContainerType = att.Value;
                        break;
                }
            }

            return encodingBlock;
        }

        EncodingDefinition GetIncludeSettingElement(XElement setting, Type type)
        {
            string transportType = string.Empty;
            string major = string.Empty;
            string minor = string.Empty;

            // Reads which encoding document an Include element names, from its TransportType,
            // MajorVersion and MinorVersion attributes, compared case-insensitively.
            foreach (XAttribute att in setting.Attributes())
            {

                switch (att.Name.ToString().ToUpperInvariant())
                {
                    case "TRANSPORTTYPE":
                        transportType = att.Value;
                        break;
                    case "MAJORVERSION":
                        major = att.Value;
                        break;
                    case "MINORVERSION":
                        minor = att.Value;
                        break;
                }
            }

            // Recurses into PopulateEncodingDefinition, so included definitions may include others
            // in turn. The recursion shares this instance's _rulesInSet counters.
            return this.PopulateEncodingDefinition(type, transportType, major, minor);
        }

        /// <summary>
        /// Gets an encoding rule from a setting element.
        /// </summary>
        /// <param name="setting">The xml element to parse.</param>
        /// <param name="type">The type of the obj containing the encoding parameters</param>
        /// <returns>An encoding rule.</returns>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Boolean.TryParse(System.String,System.Boolean@)")]
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Int32.TryParse(System.String,System.Int32@)")]
        Rule GetEncodeSettingRule(XElement setting, Type type)
        {
            // Each call builds its own RuleType and parser from the target type; nothing is reused
            // between settings.
            RuleType ruleTypeObject = new RuleType(type);
            RuleParser ruleParserVar = new RuleParser(ruleTypeObject.Type, ruleTypeObject.ParseSubstitutions);

            string strId = string.Empty;
            // -1 marks an absent attribute, while a present but non-numeric value becomes 0
            // through TryParse. This matters below, because a negative PositionInBlock stops the
            // Then and Else text from being wrapped in an encoder call.
            int intPosInBlock = -1;
            int intByteSize = -1;
            string strValueType = string.Empty;
            string strConvertFrom = string.Empty;
            string strCondition = string.Empty;
            string strThen = string.Empty;
            string strElse = string.Empty;
            // Only the float and decimal encoders receive this flag. It is written into the rule
            // text through bool.ToString, so as True or False.
            bool modEndianSwap = false;

            foreach (XAttribute att in setting.Attributes())
            {
                switch (att.Name.ToString().ToUpperInvariant())
                {
                    case "ID":
                        strId = att.Value;
                        break;
                    case "POSITIONINBLOCK":
                        int.TryParse(att.Value, out intPosInBlock);
                        break;
                    case "BYTESIZE":
                        int.TryParse(att.Value, out intByteSize);
                        break;
                    case "VALUETYPE":
                        strValueType = att.Value;
                        break;
                    case "CONVERTFROM":
                        strConvertFrom = att.Value;
                        break;
                    case "CONDITION":
                        strCondition = SubstituteTokens(att.Value);
                        break;
                    case "THEN":
                        strThen = SubstituteTokens(att.Value);
                        break;
                    case "ELSE":
                        strElse = SubstituteTokens(att.Value);
                        break;
                    case "MODEMENDIANSWAP":
                        Boolean.TryParse(att.Value, out modEndianSwap);
                        break;

                }
            }

            string strInputStatement;

            string strStatement = string.Empty;
            string strResult = string.Empty;
            string strElseResult = string.Empty;


            // A missing condition makes the rule unconditional, so its then-branch always runs.
            if (strCondition.Length < 1)
            {
                strCondition = "true";
            }

            // With neither Then nor Else, the value is read from the setting named by Id and
            // encoded at the given position. For example, Id "IPAP", ConvertFrom "single",
            // ValueType "float", PositionInBlock 4 and ByteSize 4 give
            // EncodeFloatValue(Convert.ToSingle(GetDecimalValue("IPAP")), 4, 4, False). A
            // ConvertFrom other than single or int leaves the read expression empty.
            if (strThen.Length == 0 && strElse.Length == 0)
            {
                switch (strConvertFrom)
                {
                    case "single":
                        strStatement = "Convert.ToSingle(GetDecimalValue(\"" + strId + "\"))";
                        break;
                    case "int":
                        strStatement = "GetIntValue(\"" + strId + "\")";
                        break;
                }

                switch (strValueType)
                {
                    case "byte":
                        strResult = "EncodeByteValue(" + strStatement + ", " + intPosInBlock + ", " + intByteSize + ")";
                        break;
                    case "int":
                        strResult = "EncodeIntValue(" + strStatement + ", " + intPosInBlock + ", " + intByteSize + ")";
                        break;
                    case "float":
                    case "decimal":
                        strResult = "EncodeFloatValue(" + strStatement + ", " + intPosInBlock + ", " + intByteSize + ", " + modEndianSwap + ")";
                        break;
                    case "string":
                        strResult = "EncodeStringValue(" + strStatement + ", " + intPosInBlock + ", " + intByteSize + ")";
                        break;
                }
            }
            else
            {
                // With an explicit Then or Else, that text is the value to encode. It is wrapped
                // in the encoder for the ValueType only when PositionInBlock is 0 or more. For
                // example, Then "5" with byte, position 2 and size 1 gives EncodeByteValue(5, 2,
                // 1). Without a position, the Then text runs as a plain statement.
                switch (strValueType)
                {
                    case "byte":
                        if (strThen.Length > 0)
                        {
                            if (intPosInBlock >= 0)
                            {
                                strInputStatement = "EncodeByteValue(" + strThen + ", " + intPosInBlock + ", " + intByteSize + ")";
                            }
                            else
                            {
                                // If the position in the block is not specified, don't wrap the rule 
                                // with EncodeByteValue()
                                strInputStatement = strThen;
                            }

                            strResult = strInputStatement;
                        }
                        if (strElse.Length > 0)
                        {
                            // The Else text follows the same wrapping rule and runs when the
                            // condition is false.
                            strElseResult = intPosInBlock < 0 ? strElse : "EncodeByteValue(" + strElse + ", " + intPosInBlock + ", " + intByteSize + ")";
                        }
                        break;
                    case "int":
                        if (strThen.Length > 0)
                        {
                            if (intPosInBlock >= 0)
                            {
                                strInputStatement = "EncodeIntValue(" + strThen + ", " + intPosInBlock + ", " + intByteSize + ")";
                            }
                            else
                            {
                                // If the position in the block is not specified, don't wrap the rule 
                                // with EncodeIntValue()
                                strInputStatement = strThen;
                            }

                            strResult = strInputStatement;
                        }
                        if (strElse.Length > 0)
                        {
                            strElseResult = intPosInBlock < 0 ? strElse : "EncodeIntValue(" + strElse + ", " + intPosInBlock + ", " + intByteSize + ")";
                        }
                        break;
                    // Float and decimal share one encoder, and both also pass the endian-swap
                    // flag.
                    case "float":
                    case "decimal":
                        if (strThen.Length > 0)
                        {
                            if (intPosInBlock >= 0)
                            {
                                strInputStatement = "EncodeFloatValue(" + strThen + ", " + intPosInBlock + ", " + intByteSize + ", " + modEndianSwap + ")";
                            }
                            else
                            {
                                // If the position in the block is not specified, don't wrap the rule 
                                // with EncodeFloatValue()
                                strInputStatement = strThen;
                            }

                            strResult = strInputStatement;
                        }

                        if (strElse.Length > 0)
                        {
                            strElseResult = intPosInBlock < 0 ? strElse : "EncodeFloatValue(" + strElse + ", " + intPosInBlock + ", " + intByteSize + ", " + modEndianSwap + ")";
                        }
                        break;

                    case "string":
                        if (strThen.Length > 0)
                        {
                            if (intPosInBlock >= 0)
                            {
                                strInputStatement = "EncodeStringValue(" + strThen + ", " + intPosInBlock + ", " + intByteSize + ")";
                            }
                            else
                            {
                                // If the position in the block is not specified, don't wrap the rule 
                                // with EncodeStringValue()
                                strInputStatement = strThen;
                            }

                            strResult = strInputStatement;
                        }
                        if (strElse.Length > 0)
                        {
                            strElseResult = intPosInBlock < 0 ? strElse : "EncodeStringValue(" + strElse + ", " + intPosInBlock + ", " + intByteSize + ")";
                        }
                        break;
                }
            }

            Rule r;

            // A parse failure in the generated text is rethrown with the Id, the condition and
            // both generated statements, so the message shows the exact text the parser rejected.
            try
            {
                r = new Rule(strId, ruleParserVar.ParseCondition(strCondition),
                                                ruleParserVar.ParseStatementList(strResult),
                                                ruleParserVar.ParseStatementList(strElseResult));
            }
            catch (System.Exception ex)
            {
                string errorMsg = "Error creating encoding rule. RuleID: {0}, RuleCondition: {1}, Then: {2}, Else {3}, InnerException: {4}";
                errorMsg = string.Format(errorMsg, strId, strCondition, strResult, strElseResult, ex.Message);
                throw new EncoreNetException(errorMsg, ex, MethodBase.GetCurrentMethod().DeclaringType);
            }

            return r;
        }

        /// <summary>
        /// Builds a rule that calls EncodeValueAppend with an RX id, a byte size and up to five
        /// value and type pairs, all taken from case-insensitive attributes.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Int32.TryParse(System.String,System.Int32@)")]
        Rule GetEncodeAppendRule(XElement setting, Type type)
        {
            RuleType ruleTypeObject = new RuleType(type);
            RuleParser ruleParserVar = new RuleParser(ruleTypeObject.Type, ruleTypeObject.ParseSubstitutions);

            System.Workflow.Activities.Rules.Rule r;

            string strId = string.Empty;
            string strRxID = string.Empty;
            int intByteSize = -1;
            string strCondition = string.Empty;
            // Unused value slots stay the literal text null, so EncodeValueAppend always receives
            // five value and type pairs.
            string strValue0 = "null";
            string strValue0Type = "null";
            string strValue1 = "null";
            string strValue1Type = "null";
            string strValue2 = "null";
            string strValue2Type = "null";
            string strValue3 = "null";
            string strValue3Type = "null";
            string strValue4 = "null";
            string strValue4Type = "null";

            foreach (XAttribute att in setting.Attributes())
            {
                switch (att.Name.ToString().ToUpperInvariant())
                {
                    case "ID":
                        strId = att.Value;
                        break;
                    case "RXID":
                        strRxID = att.Value;
                        break;
                    case "BYTESIZE":
                        int.TryParse(att.Value, out intByteSize);
                        break;
                    case "CONDITION":
                        strCondition = SubstituteTokens(att.Value);
                        break;
                    case "VALUE0":
                        strValue0 = SubstituteTokens(att.Value);
                        break;
                    case "VALUE0TYPE":
                        // Type names are wrapped in double quotes to become string literals in the
                        // call. Value texts are inserted as expressions after token substitution.
                        strValue0Type = "\"" + att.Value + "\"";
                        break;
                    case "VALUE1":
                        strValue1 = SubstituteTokens(att.Value);
                        break;
                    case "VALUE1TYPE":
                        strValue1Type = "\"" + att.Value + "\"";
                        break;
                    case "VALUE2":
                        strValue2 = SubstituteTokens(att.Value);
                        break;
                    case "VALUE2TYPE":
                        strValue2Type = "\"" + att.Value + "\"";
                        break;
                    case "VALUE3":
                        strValue3 = SubstituteTokens(att.Value);
                        break;
                    case "VALUE3TYPE":
                        strValue3Type = "\"" + att.Value + "\"";
                        break;
                    case "VALUE4":
                        strValue4 = SubstituteTokens(att.Value);
                        break;
                    case "VALUE4TYPE":
                        strValue4Type = "\"" + att.Value + "\"";
                        break;
                }
            }

            string strStatement = string.Empty;

            if (strCondition.Length < 1)
            {
                strCondition = "true";
            }

            // For example, RxID 7, ByteSize 2, Value0 "GetIntValue('Rate')" and Value0Type "int"
            // give EncodeValueAppend(7, 2, GetIntValue("Rate"), "int", null, null, null, null,
            // null, null, null, null). RxID is inserted without quotes, as expression text.
            strStatement = "EncodeValueAppend(" + strRxID + ", " + intByteSize + ", " + strValue0 + ", " + strValue0Type + ", " + strValue1 + ", "
                                                + strValue1Type + ", " + strValue2 + ", " + strValue2Type + ", " + strValue3 + ", " + strValue3Type + ", " + strValue4 + ", " + strValue4Type + ")";

            try
            {
                // Only a then-list is given, so nothing happens when the condition is false.
                r = new Rule(strId, ruleParserVar.ParseCondition(strCondition), ruleParserVar.ParseStatementList(strStatement));
            }
            catch (System.Exception ex)
            {
                string errorMsg = "Error creating encoding rule. RuleID: {0}, RuleCondition: {1}, Then: {2}, InnerException: {3}";
                errorMsg = string.Format(errorMsg, strId, strCondition, strStatement, ex.Message);
                throw new EncoreNetException(errorMsg, ex, MethodBase.GetCurrentMethod().DeclaringType);
            }

            return r;
        }


        /// <summary>
        /// Builds the checksum rule from the Value and ByteSize attributes. The Value text, after
        /// token substitution, and the size become EncodeCRCAppend(value, size), and an absent
        /// ByteSize stays -1.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Int32.TryParse(System.String,System.Int32@)")]
        Rule GetAppendCRCRule(XElement setting, Type type)
        {
            int intByteSize = -1;
            string strValue = string.Empty;

            foreach (XAttribute att in setting.Attributes())
            {
                switch (att.Name.ToString().ToUpperInvariant())
                {
                    case "BYTESIZE":
                        int.TryParse(att.Value, out intByteSize);
                        break;
                    case "VALUE":
                        strValue = SubstituteTokens(att.Value);

                        break;
                }
            }

            string strStatement = string.Empty;
            strStatement = "EncodeCRCAppend(" + strValue + ", " + intByteSize + ")";

            Rule r;
            RuleType ruleTypeObject = new RuleType(type);
            RuleParser ruleParserVar = new RuleParser(ruleTypeObject.Type, ruleTypeObject.ParseSubstitutions);
            try
            {
                // Every CRC rule is named CRC and has condition true, so it always runs. Its place
                // among the block's rules comes only from the priority that
                // PopulateEncodingDefinition assigns.
                r = new Rule("CRC", ruleParserVar.ParseCondition("true"),
                                           ruleParserVar.ParseStatementList(strStatement));

            }
            catch (System.Exception ex)
            {
                string errorMsg = "Error creating encoding crc. Then: {0}, InnerException: {1}";
                errorMsg = string.Format(errorMsg, strStatement, ex.Message);
                throw new EncoreNetException(errorMsg, ex, MethodBase.GetCurrentMethod().DeclaringType);
            }

            return r;
        }

        /// <summary>
        /// Gets the encoding definition for the specified transport type.
        /// </summary>
        /// <param name="type">The type of the obj containing the encoding parameters</param>
        /// <param name="transportType">The transport type of the encoding definition.</param>
        /// <param name="majorVersion">The major version of the encoding definition.</param>
        /// <param name="minorVersion">The minor version of the encoding definition.</param>
        /// <returns>The encoding definition for the given transport type/version.</returns>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "MajorVersion")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "InnerException")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "EncodeFloatValue")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "EncodeStringValue")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "RuleID")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ToSingle")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "EncodeIntValue")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "GetDecimalValue")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "GetIntValue")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "RuleCondition")]
        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "EncodeByteValue")]
        private EncodingDefinition PopulateEncodingDefinition(Type type, string transportType, string majorVersion, string minorVersion)
        {
            bool transportTypeFound = false;
            EncodingDefinition definition = new EncodingDefinition();
            // Loads and validates the encoding document stored for this exact transport type and
            // version.
            XElement xml = LoadEncodingDefinitionXML(transportType, majorVersion, minorVersion);
            Rule r = null;


            foreach (XElement element in xml.Elements())
            {
                // Only Encoding elements whose attributes match all three values are used. If none
                // match, the method throws after the loop even though the document loaded.
                if (element.Name.ToString() == "Encoding" && element.Attribute("TransportType").Value == transportType &&
                    element.Attribute("MajorVersion").Value == majorVersion && element.Attribute("MinorVersion").Value == minorVersion)
                {
                    transportTypeFound = true;
                    // Each child of a matching Encoding is a block, and each child of a block is a
                    // setting that becomes a rule.
                    foreach (XElement block in element.Elements())
                    {
                        // Creating the block registers its Id in _rulesInSet, which the priority
                        // lines below index, so it must run before any setting of the block.
                        EncodingBlock eBlock = PopulateEncodingBlock(block);
                        foreach (XElement setting in block.Elements())
                        {
                            r = null;

                            try
                            {
                                if (setting.Name.ToString() == "Include")
                                {
                                    // The complete included definition is built first and then
                                    // merged block by block.
                                    EncodingDefinition def = GetIncludeSettingElement(setting, type);
                                    // An included block joins the block of its Id: one already defined, or the including block itself,
                                    // whose own attributes stand.
                                    foreach (EncodingBlock targetBlock in definition.Blocks.Concat(new[] { eBlock }))
                                    {
                                        // ToList takes a copy, so matched blocks can be removed
                                        // from def.Blocks during the loop. The removal keeps a
                                        // block merged into an existing one from also being added
                                        // as a new block below.
                                        foreach (EncodingBlock settingSetInInclude in def.Blocks.ToList())
                                        {
                                            if (targetBlock.Id == settingSetInInclude.Id)
                                            {
                                                foreach (Rule includedRule in settingSetInInclude.Settings.Rules)
                                                {
                                                    targetBlock.Settings.Rules.Add(includedRule);
                                                }
                                                def.Blocks.Remove(settingSetInInclude);
                                            }
                                        }
                                    }

                                    // Included blocks whose Ids are not yet present become
                                    // separate blocks of this definition, after those already
                                    // added.
                                    foreach (EncodingBlock newblock in def.Blocks)
                                    {
                                        definition.Blocks.Add(newblock);
                                    }
                                    // An Include adds no rule of its own, so the rule-building
                                    // checks below are skipped.
                                    continue;
                                }

                                if (setting.Name.ToString() == "Setting")
                                {
                                    r = GetEncodeSettingRule(setting, type);

                                    // The counter gives strictly falling priorities within a block
                                    // Id. For block "Header", the first Setting gets int.MaxValue
                                    // - 1, the second int.MaxValue - 2, and so on. The workflow
                                    // rule engine runs higher priorities first, so rules run in
                                    // document order.
                                    _rulesInSet[eBlock.Id]++; // Used for prioritizing encoding rules.
                                    r.Priority = int.MaxValue - _rulesInSet[eBlock.Id];

                                    eBlock.Add(r);
                                }
                                else if (setting.Name.ToString() == "SettingAppend")
                                {
                                    // SettingAppend and SettingAppendCRC draw from the same
                                    // counter, so all three kinds of rule are ordered together as
                                    // they appear in the block.
                                    r = GetEncodeAppendRule(setting, type);

                                    _rulesInSet[eBlock.Id]++; // Used for prioritizing encoding rules.
                                    r.Priority = int.MaxValue - _rulesInSet[eBlock.Id];

                                    eBlock.Add(r);
                                }
                                else if (setting.Name.ToString() == "SettingAppendCRC")
                                {
                                    r = GetAppendCRCRule(setting, type);

                                    _rulesInSet[eBlock.Id]++; // Used for prioritizing encoding rules.
                                    r.Priority = int.MaxValue - _rulesInSet[eBlock.Id];
                                    eBlock.Add(r);
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // Any failure, including one from an Include, is wrapped with the
                                // name of the rule built so far. The message says "Rule Not
                                // Created" when the failure came before a rule existed.
                                string errorMsg = "Error while adding encoding rule. RuleID: {0}, InnerException: {1}";
                                errorMsg = string.Format(errorMsg, r != null ? r.Name : "Rule Not Created", ex.Message);
                                throw new EncoreNetException(errorMsg, ex, MethodBase.GetCurrentMethod().DeclaringType);
                            }
                        }

                        // A block whose Id already exists in the definition, from an earlier
                        // element or an include, has its rules appended to that existing block,
                        // and its own attributes are dropped. eBlock is set to null so it is not
                        // added a second time.
                        foreach (EncodingBlock def in definition.Blocks)
                        {
                            if (def.Id == eBlock.Id)
                            {
                                foreach (Rule rule in eBlock.Settings.Rules)
                                {
                                    def.Settings.Rules.Add(rule);
                                }
                                eBlock = null;
                                break;
                            }
                        }

                        if (eBlock != null)
                        {
                            definition.Blocks.Add(eBlock);
                        }
                    }
                }
            }

            // Thrown only when no Encoding element matched, so a matching element with no blocks
            // still returns an empty definition.
            if (transportTypeFound == false)
            {
                throw new EncoreNetException("Unable to find encoding definition for Transport Type " + transportType + " Major Version " + majorVersion + " Minor Version " + minorVersion,
                    MethodBase.GetCurrentMethod().DeclaringType);
            }

            return definition;
        }

        /// <summary>
        /// Rebuilds each group's settings in ascending DisplaySequence; for example, sequences 3,
        /// 1, 2 come out as 1, 2, 3. Two settings with the same DisplaySequence make SortedList.Add
        /// throw, and this surfaces as "Error ordering device settings.".
        /// </summary>
        private void OrderDeviceSettings(DeviceUIPrescriptionDefinition duipd)
        {
            try
            {
                SortedList<int, DeviceDisplaySetting> displaySettings;
                foreach (KeyValuePair<string, DeviceDisplaySettingGroup> kvpDisplaySettingGroup in duipd.DisplaySettingsGroups)
                {
                    displaySettings = new SortedList<int, DeviceDisplaySetting>();

                    foreach (DeviceDisplaySetting displaySetting in kvpDisplaySettingGroup.Value.DisplaySettings)
                    {
                        displaySettings.Add(displaySetting.DisplaySequence, displaySetting);
                    }

                    // Clear followed by AddRange reorders the existing list object in place
                    // instead of replacing it.
                    kvpDisplaySettingGroup.Value.DisplaySettings.Clear();
                    kvpDisplaySettingGroup.Value.DisplaySettings.AddRange(displaySettings.Values);
                }
            }
            catch (System.Exception ex)
            {
                throw new EncoreNetException("Error ordering device settings.", ex);
            }
        }

        /// <summary>
        /// Derives validation rules from the display settings and appends them to
        /// duipd.DeviceValidationRules, so that set must already be assigned. Every generated rule
        /// has an empty then-list and calls AddValidationError with its own Id when its condition
        /// is false.
        /// </summary>
        private void CreateRulesFromSettings(DeviceUIPrescriptionDefinition duipd, Type type)
        {
            RuleType ruleTypeObject = new RuleType(type);
            RuleParser ruleParserVar = new RuleParser(ruleTypeObject.Type, ruleTypeObject.ParseSubstitutions);

            foreach (KeyValuePair<string, DeviceDisplaySettingGroup> displaySettingGroup in duipd.DisplaySettingsGroups)
            {
                foreach (DeviceDisplaySetting displaySetting in displaySettingGroup.Value.DisplaySettings)
                {
                    string ruleId = string.Empty;
                    string condition = string.Empty;
                    string thenStatement = string.Empty;
                    string elseStatement = string.Empty;
                    string conditionString = string.Empty;
                    string valueOp = string.Empty;

                    // ModelNumber, in any case, gets no generated rules.
                    if (string.Compare(displaySetting.Id, "ModelNumber", true) != 0)
                    {
                        //ensure the settings exists is only done for non optional settings that are not in a optional group
                        if (string.IsNullOrEmpty(displaySettingGroup.Value.OptionalFeatureRequired) && !(displaySetting.Optional))
                        {
                            conditionString = "SettingExists('{0}')";
                            ruleId = displaySetting.Id + "SettingExistsCheck";
                            conditionString = string.Format(conditionString, displaySetting.Id);
                            condition = SubstituteTokens(conditionString);
                            elseStatement = "AddValidationError('" + ruleId + "')";
                            elseStatement = SubstituteTokens(elseStatement);
                            Rule rule = new Rule(ruleId, ruleParserVar.ParseCondition(condition),
                                                       ruleParserVar.ParseStatementList(thenStatement),
                                                       ruleParserVar.ParseStatementList(elseStatement));

                             duipd.DeviceValidationRules.Rules.Add(rule);

                        }

                        //Get rules for ranges
                        if (string.Compare(displaySetting.Type, "Range", true) == 0)
                        {
                            string modOp = string.Empty;
                            // Picks the reader and modulo helper from the ValueType. Types other
                            // than decimal and int leave both empty.
                            if (displaySetting.ValueType == typeof(decimal))
                            {
                                valueOp = "GetDecimalValue('";
                                modOp = "ModDecimal(";
                            }
                            else if (displaySetting.ValueType == typeof(int))
                            {
                                valueOp = "GetIntegerValue('";
                                modOp = "ModInt(";
                            }

                            if (displaySetting.Min != null)
                            {
                                Rule minRule = null;

                                ruleId = displaySetting.Id + "AbsoluteMinRangeCheck";
                                // For example, Id "Pressure" of type decimal with Min "4" builds
                                // GetDecimalValue('Pressure.CurrentValue') .GTE. 4, and the M
                                // suffix below makes the literal a decimal.
                                conditionString = valueOp + displaySetting.Id + ".CurrentValue') .GTE. " + displaySetting.Min.ToString();
                                if (displaySetting.ValueType == typeof(decimal))
                                {
                                    conditionString += "M";
                                }

                                // Both wrappings pass when the setting is absent, so range checks
                                // judge only values that exist. Missing mandatory settings are
                                // reported by the SettingExistsCheck rule instead. After
                                // substitution the Pressure example reads
                                // ((SettingExists("Pressure") &&
                                // GetDecimalValue("Pressure.CurrentValue") >= 4M) ||
                                // (!SettingExists("Pressure"))).
                                if (!displaySetting.Optional)
                                {
                                    //if its not optional ensure the settings actually exists
                                    conditionString = string.Format("((SettingExists('{0}') .AND. {1}) .OR. (!SettingExists('{2}')))", displaySetting.Id, conditionString, displaySetting.Id);
                                }
                                else
                                {
                                    conditionString = string.Format("!SettingExists('{0}') .OR. {1}", displaySetting.Id, conditionString);
                                }

                                condition = SubstituteTokens(conditionString);

                                elseStatement = "AddValidationError('" + ruleId + "')";
                                elseStatement = SubstituteTokens(elseStatement);

                                minRule = new Rule(ruleId, ruleParserVar.ParseCondition(condition),
                                                           ruleParserVar.ParseStatementList(thenStatement),
                                                           ruleParserVar.ParseStatementList(elseStatement));

                                duipd.DeviceValidationRules.Rules.Add(minRule);
                            }

                            if (displaySetting.Max != null)
                            {
                                Rule maxRule = null;
                                ruleId = displaySetting.Id + "AbsoluteMaxRangeCheck";
                                // The maximum check mirrors the minimum one, using .LTE. and the
                                // rule Id suffix AbsoluteMaxRangeCheck.
                                conditionString = valueOp + displaySetting.Id + ".CurrentValue') .LTE. " + displaySetting.Max.ToString();

                                elseStatement = "AddValidationError('" + ruleId + "')";
                                elseStatement = SubstituteTokens(elseStatement);
                                if (displaySetting.ValueType == typeof(decimal))
                                {
                                    conditionString += "M";
                                }

                                if (!displaySetting.Optional)
                                {
                                    //if its not optional ensure the settings actually exists
                                    conditionString = string.Format("((SettingExists('{0}') .AND. {1}) .OR. (!SettingExists('{2}')))", displaySetting.Id, conditionString, displaySetting.Id);
                                }
                                else
                                {
                                    conditionString = string.Format("!SettingExists('{0}') .OR. {1}", displaySetting.Id, conditionString);
                                }

                                condition = SubstituteTokens(conditionString);
                                maxRule = new Rule(ruleId, ruleParserVar.ParseCondition(condition),
                                                           ruleParserVar.ParseStatementList(thenStatement),
                                                           ruleParserVar.ParseStatementList(elseStatement));

                                duipd.DeviceValidationRules.Rules.Add(maxRule);
                            }

                            if (displaySetting.Increment != null)
                            {
                                Rule incrementRule = null;
                                ruleId = displaySetting.Id + "IncrementCheck";
                                // For example, Increment "0.5" on a decimal setting gives
                                // ModDecimal(GetDecimalValue('Pressure.CurrentValue'), 0.5) .EQ.
                                // 0, so the helper's result must equal 0. No M suffix is added
                                // here.
                                conditionString = modOp + valueOp + displaySetting.Id + ".CurrentValue'), " + displaySetting.Increment.ToString() + ") .EQ.  0";

                                if (!displaySetting.Optional)
                                {
                                    //if its not optional ensure the settings actually exists
                                    conditionString = string.Format("((SettingExists('{0}') .AND. {1}) .OR. (!SettingExists('{2}')))", displaySetting.Id, conditionString, displaySetting.Id);
                                }
                                else
                                {
                                    conditionString = string.Format("!SettingExists('{0}') .OR. {1}", displaySetting.Id, conditionString);
                                }
                                condition = SubstituteTokens(conditionString);

                                elseStatement = "AddValidationError('" + ruleId + "')";
                                elseStatement = SubstituteTokens(elseStatement);

                                incrementRule = new Rule(ruleId, ruleParserVar.ParseCondition(condition),
                                                             ruleParserVar.ParseStatementList(thenStatement),
                                                             ruleParserVar.ParseStatementList(elseStatement));
                                duipd.DeviceValidationRules.Rules.Add(incrementRule);
                            }
                        }

                        //Get rules for List type settings
                        if (string.Compare(displaySetting.Type, "List", true) == 0)
                        {
                            // Builds a comma-separated list of quoted allowed values; for example,
                            // values 1 and 2 give '1', '2'.
                            if (displaySetting.Values != null)
                            {
                                Rule listRule = null;

                                ruleId = displaySetting.Id + "ListDoesNotContainsValue";

                                string listStr = string.Empty;
                                for (int i = 0; i < displaySetting.Values.Count; i++)
                                {
                                    if (i == 0)
                                    {
                                        listStr = listStr + "'" + displaySetting.Values[i].Value.ToString() + "'";
                                    }
                                    else
                                    {
                                        listStr = listStr + ", '" + displaySetting.Values[i].Value.ToString() + "'";
                                    }

                                }

                                // The ! binds before ==, so the check passes when Contains is
                                // true, i.e. when the current value is in the list. After
                                // substitution this gives
                                // !Contains(GetStringValue("Mode.CurrentValue"), "1", "2") ==
                                // false. The value is read with GetStringValue and the list is
                                // passed as string literals.
                                conditionString = "!Contains(GetStringValue('" + displaySetting.Id + ".CurrentValue'), " + listStr + ") .EQ. false";

                                if (!displaySetting.Optional)
                                {
                                    //if its not optional ensure the settings actually exists
                                    conditionString = string.Format("((SettingExists('{0}') .AND. {1}) .OR. (!SettingExists('{2}')))", displaySetting.Id, conditionString, displaySetting.Id);
                                }
                                else
                                {
                                    conditionString = string.Format("!SettingExists('{0}') .OR. {1}", displaySetting.Id, conditionString);
                                }
                                condition = SubstituteTokens(conditionString);

                                elseStatement = "AddValidationError('" + ruleId + "')";
                                elseStatement = SubstituteTokens(elseStatement);

                                listRule = new Rule(ruleId, ruleParserVar.ParseCondition(condition),
                                                            ruleParserVar.ParseStatementList(thenStatement),
                                                            ruleParserVar.ParseStatementList(elseStatement));

                                duipd.DeviceValidationRules.Rules.Add(listRule);
                            }
                        }

                        //Add Validation rules for text type settings
                        if (string.Compare(displaySetting.Type, "Text", true) == 0)
                        {
                            if (displaySetting.Max != null)
                            {
                                Rule maxTextRule = null;
                                ruleId = displaySetting.Id + "MaxLengthCheck";
                                // Text settings use Max and Min as length limits. For example, Max
                                // "20" gives GetStringLength('Name.CurrentValue') .LTE. 20.
                                conditionString = "GetStringLength('" + displaySetting.Id + ".CurrentValue') .LTE. " + displaySetting.Max.ToString();
                                if (!displaySetting.Optional)
                                {
                                    //if its not optional ensure the settings actually exists
                                    conditionString = string.Format("((SettingExists('{0}') .AND. {1}) .OR. (!SettingExists('{2}')))", displaySetting.Id, conditionString, displaySetting.Id);
                                }
                                else
                                {
                                    conditionString = string.Format("!SettingExists('{0}') .OR. {1}", displaySetting.Id, conditionString);
                                }
                                condition = SubstituteTokens(conditionString);

                                elseStatement = "AddValidationError('" + ruleId + "')";
                                elseStatement = SubstituteTokens(elseStatement);

                                maxTextRule = new Rule(ruleId, ruleParserVar.ParseCondition(condition),
                                                               ruleParserVar.ParseStatementList(thenStatement),
                                                               ruleParserVar.ParseStatementList(elseStatement));
                                duipd.DeviceValidationRules.Rules.Add(maxTextRule);
                            }

                            if (displaySetting.Min != null)
                            {
                                Rule minTextRule = null;
                                ruleId = displaySetting.Id + "MinLengthCheck";
                                // The minimum length check mirrors the maximum one, using .GTE.
                                // and the suffix MinLengthCheck.
                                conditionString = "GetStringLength('" + displaySetting.Id + ".CurrentValue') .GTE. " + displaySetting.Min.ToString();

                                if (!displaySetting.Optional)
                                {
                                    //if its not optional ensure the settings actually exists
                                    conditionString = string.Format("((SettingExists('{0}') .AND. {1}) .OR. (!SettingExists('{2}')))", displaySetting.Id, conditionString, displaySetting.Id);
                                }
                                else
                                {
                                    conditionString = string.Format("!SettingExists('{0}') .OR. {1}", displaySetting.Id, conditionString);
                                }
                                condition = SubstituteTokens(conditionString);

                                elseStatement = "AddValidationError('" + ruleId + "')";
                                elseStatement = SubstituteTokens(elseStatement);

                                minTextRule = new Rule(ruleId, ruleParserVar.ParseCondition(condition),
                                                               ruleParserVar.ParseStatementList(thenStatement),
                                                               ruleParserVar.ParseStatementList(elseStatement));

                                duipd.DeviceValidationRules.Rules.Add(minTextRule);
                            }
                        }
                    }
                }
            }
        }

        #region Parsing

        /// <summary>
        /// Fetches, decrypts, validates and parses the definition for one model. Every public query
        /// about a model calls it, so each query repeats the full decryption and schema check.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "TherapyDevice")]
        private XElement LoadDeviceDefinitionXML(string model)
        {
            string deviceDefinition = _deviceDefinitionDataAccess.GetDeviceDefinition(model);

            Decryptor decryptor = new Decryptor(EncryptionAlgorithm.Rijndael);
            decryptor.IV = s_IV;

            // An empty stored string decodes to an empty array, which the check below rejects.
            // Text that is not Base64 makes Convert.FromBase64String throw FormatException.
            byte[] defintionEncyripted = Convert.FromBase64String(deviceDefinition);

            if (defintionEncyripted.Length == 0)
            {
                throw new EncoreNetException("Unable to locate device definition XML for " + model, MethodBase.GetCurrentMethod().DeclaringType);
            }

            // Decryption uses the shared static key and the IV set above, and the plaintext is
            // read as UTF-8 XML.
            byte[] definition = decryptor.Decrypt(defintionEncyripted, s_key);

            string definitionString = Encoding.UTF8.GetString(definition);

            if (definitionString.Length == 0)
            {
                throw new EncoreNetException("Unable to locate device definition XML for " + model, MethodBase.GetCurrentMethod().DeclaringType);
            }
            // The schema is stored encrypted in the same way and is fetched and decrypted on every
            // load, like the definition itself.
            string schemaString = _deviceDefinitionDataAccess.GetSchema("Prescription");

            byte[] schemaEncyripted = Convert.FromBase64String(schemaString);

            byte[] schema = decryptor.Decrypt(schemaEncyripted, s_key);

            string schemaDefintion = Encoding.UTF8.GetString(schema);

            if (schemaDefintion.Length == 0)
            {
                throw new EncoreNetException("Unable to locate device definition XSD TherapyDevice", MethodBase.GetCurrentMethod().DeclaringType);
            }

            // Only documents accepted by the Prescription schema reach XElement.Parse. On failure,
            // the message gives the error count and only the first error's text.
            ValidationResults validatonResults = Encore.Utilities.XmlSchemaValidator.ValidateXml(definitionString, schemaDefintion);

            if (validatonResults.IsValid == false)
            {
                throw new EncoreNetException("Schema validation failed for device definition XML" + model + " with " + validatonResults.Count + " errors. The first error is: " + validatonResults.ElementAt<ValidationResult>(0).Message, MethodBase.GetCurrentMethod().DeclaringType);
            }

            XElement xml = XElement.Parse(definitionString);

            return xml;
        }

        /// <summary>
        /// Follows the same decrypt, validate and parse sequence as LoadDeviceDefinitionXML, using
        /// the Encoding schema and the document stored for this transport type and version.
        /// </summary>
        private XElement LoadEncodingDefinitionXML(string transportType, string majorVersion, string minorVersion)
        {
            Decryptor decryptor = new Decryptor(EncryptionAlgorithm.Rijndael);
            decryptor.IV = s_IV;

            string encodingDefintion = _deviceDefinitionDataAccess.GetEncodingDefinition(transportType, majorVersion, minorVersion);

            byte[] encodingEncyripted = Convert.FromBase64String(encodingDefintion);
            if (encodingEncyripted.Length == 0)
            {
                throw new EncoreNetException("Unable to locate encoding definition XML for " + transportType + " ," + majorVersion + " '" + minorVersion, MethodBase.GetCurrentMethod().DeclaringType);
            }

            byte[] encoding = decryptor.Decrypt(encodingEncyripted, s_key);

            string encodingString = Encoding.UTF8.GetString(encoding);

            if (encodingString.Length == 0)
            {
                throw new EncoreNetException("Unable to locate encoding definition XML for " + transportType + " ," + majorVersion + " '" + minorVersion, MethodBase.GetCurrentMethod().DeclaringType);
            }

            string schemaString = _deviceDefinitionDataAccess.GetSchema("Encoding");

            byte[] schemaEncyripted = Convert.FromBase64String(schemaString);

            byte[] schema = decryptor.Decrypt(schemaEncyripted, s_key);

            string schemaDefintion = Encoding.UTF8.GetString(schema);

            if (schemaDefintion.Length == 0)
            {
                throw new EncoreNetException("Unable to locate encoding definition XSD", MethodBase.GetCurrentMethod().DeclaringType);
            }

            ValidationResults validatonResults = Encore.Utilities.XmlSchemaValidator.ValidateXml(encodingString, schemaDefintion);

            if (validatonResults.IsValid == false)
            {
                throw new EncoreNetException("Schema validation failed for encoding definition XML" + transportType + " ," + majorVersion + " ," + minorVersion + " with " + validatonResults.Count + " errors. The first error is: " + validatonResults.ElementAt<ValidationResult>(0).Message, MethodBase.GetCurrentMethod().DeclaringType);
            }

            XElement xml = XElement.Parse(encodingString);

            return xml;
        }

        /// <summary>
        /// Follows the same sequence for the single translation document, checked against the
        /// Translation schema.
        /// </summary>
        private XElement LoadTranslationXML()
        {
            Decryptor decryptor = new Decryptor(EncryptionAlgorithm.Rijndael);
            decryptor.IV = s_IV;

            string translationDefinition = _deviceDefinitionDataAccess.GetTranslation();

            byte[] translationEncyripted = Convert.FromBase64String(translationDefinition);

            if (translationEncyripted.Length == 0)
            {
                throw new EncoreNetException("Unable to locate translation XML", MethodBase.GetCurrentMethod().DeclaringType);
            }

            byte[] translation = decryptor.Decrypt(translationEncyripted, s_key);

            string translationString = Encoding.UTF8.GetString(translation);

            if (translationString.Length == 0)
            {
                throw new EncoreNetException("Unable to locate translation XML", MethodBase.GetCurrentMethod().DeclaringType);
            }

            string schemaString = _deviceDefinitionDataAccess.GetSchema("Translation");
            byte[] schemaEncyripted = Convert.FromBase64String(schemaString);

            byte[] schema = decryptor.Decrypt(schemaEncyripted, s_key);

            string schemaDefintion = Encoding.UTF8.GetString(schema);

            if (schemaDefintion.Length == 0)
            {
                throw new EncoreNetException("Unable to locate translation XSD", MethodBase.GetCurrentMethod().DeclaringType);
            }

            ValidationResults validatonResults = Encore.Utilities.XmlSchemaValidator.ValidateXml(translationString, schemaDefintion);

            if (validatonResults.IsValid == false)
            {
                throw new EncoreNetException("Schema validation failed for translation XML with " + validatonResults.Count + " errors. The first error is: " + validatonResults.ElementAt<ValidationResult>(0).Message, MethodBase.GetCurrentMethod().DeclaringType);
            }

            XElement xml = XElement.Parse(translationString);

            return xml;
        }

        /// <summary>
        /// Builds the prescription definition from the root attributes and from the Mode that
        /// matches the circuit type, mode and mode attribute. This covers the display setting
        /// groups and their settings' types, limits and options.
        /// </summary>
        private DeviceUIPrescriptionDefinition ProcessPrescriptionDefinition(XElement xml, string model, string circuitType, string mode, string modeAttribute)
        {
            DeviceUIPrescriptionDefinition duipd = new DeviceUIPrescriptionDefinition();

            if (xml.Attribute("Category") != null)
            {
                try
                {
                    // Enum.Parse with ignoreCase accepts any DeviceCategory member name. An
                    // unknown name is logged as a warning and leaves DeviceCategory as the new
                    // object had it, instead of failing the load.
                    DeviceCategory dc = (DeviceCategory)Enum.Parse(typeof(DeviceCategory), xml.Attribute("Category").Value, true);
                    duipd.DeviceCategory = dc;
                }
                catch (ArgumentException ex)
                {
                    Log.LogWarn("Could not interpret device category: \"" + xml.Attribute("Category").Value + "\" in device definition for " + model + "/" + circuitType + "/" + mode + "/" + modeAttribute + ". ", ex, MethodBase.GetCurrentMethod().DeclaringType);
                }
            }

            if (xml.Attribute("SupportsSingleModeRx") != null)
            {
                // Only the exact lower-case text "true" sets these flags, so "True" or "1" give
                // false.
                duipd.SupportsSingleModeRx = xml.Attribute("SupportsSingleModeRx").Value == "true" ? true : false;
            }

            if (xml.Attribute("SupportsDualModeRx") != null)
            {
                duipd.SupportsDualModeRx = xml.Attribute("SupportsDualModeRx").Value == "true" ? true : false;
            }

            if (xml.Attribute("SerialNumberRequired") != null)
            {
                duipd.SerialNumberRequired = xml.Attribute("SerialNumberRequired").Value == "true" ? true : false;
            }

            if (xml.Attribute("SerialNumberType") != null)
            {
                duipd.SerialNumberType = xml.Attribute("SerialNumberType").Value;
            }

            foreach (XElement element in xml.Elements())
            {
                //in DeviceDefinition
                var xmlAssociateSerialNumberAlwaysRequired = element.Descendants("Mode").
                                           Where(children => children.Parent.Attribute("Id").Value == circuitType &&
                                                                children.Attribute("Id").Value == mode &&
                                                                children.Element("ModeAttribute").Attribute("Id").Value == modeAttribute).
                                           Select(children => new { att = children.Attribute("SerialNumberAlwaysRequired") }
                                           );

                // Only the first matching Mode is consulted, and only "true" or "1" turn the flag
                // on. Nothing here sets it back to false.
                var serialNumberAlwaysRequired = xmlAssociateSerialNumberAlwaysRequired.FirstOrDefault();

                if (serialNumberAlwaysRequired != null && serialNumberAlwaysRequired.att != null)
                {
                    if (serialNumberAlwaysRequired.att.Value == "true" || serialNumberAlwaysRequired.att.Value == "1")
                    {
                        duipd.SerialNumberAlwaysRequired = true;
                    }
                }

                //In Model
                var xmlAssocisteValidationRule = element.Descendants("Mode").
                                           Where(children => children.Parent.Attribute("Id").Value == circuitType &&
                                                                children.Attribute("Id").Value == mode &&
                                                                children.Element("ModeAttribute").Attribute("Id").Value == modeAttribute).
                                           Select(children => new { DisplaySettingsGroup = children.Descendants("DisplaySettings") }
                                           );


                foreach (var it in xmlAssocisteValidationRule)
                {

                    foreach (XElement displaySettingGroup in it.DisplaySettingsGroup)
                    {
                        // Each DisplaySettings element under the matching Mode becomes a group
                        // keyed by its Id, and a repeated Id makes Add throw.
                        DeviceDisplaySettingGroup dsg = ProcessDisplaySettingGroup(displaySettingGroup);

                        duipd.DisplaySettingsGroups.Add(dsg.Id, dsg);
                    }
                }


                //In Model
                var xmlAssocisteSettingRules = element.Descendants("Mode").
                                           Where(children => children.Parent.Attribute("Id").Value == circuitType &&
                                                                children.Attribute("Id").Value == mode &&
                                                                children.Element("ModeAttribute").Attribute("Id").Value == modeAttribute).
                                           Select(children => new { SettingsGroup = children.Descendants("Settings") }
                                           );


                // Settings elements add types, limits and options to display settings created in
                // the DisplaySettings pass above, which is why that pass must run first.
                foreach (var it in xmlAssocisteSettingRules)
                {

                    foreach (XElement settingGroup in it.SettingsGroup)
                    {
                        // dds is chosen only by the Id attribute, and attributes are handled in
                        // document order. So Id must come before Type, ValueType, Min, Max and
                        // Increment on each Setting element.
                        DeviceDisplaySetting dds = null;
                        string settingGroupId = string.Empty;

                        foreach (XAttribute att in settingGroup.Attributes())
                        {
                            switch (att.Name.ToString())
                            {
                                case "Id":
                                    settingGroupId = att.Value;
                                    break;
                            }
                        }

                        foreach (XElement setting in settingGroup.Elements())
                        {
                            Type type = null;
                            foreach (XAttribute att in setting.Attributes())
                            {
                                try
                                {
                                    switch (att.Name.ToString())
                                    {
                                        case "Id":
                                            // The Settings group's Id must also name a
                                            // DisplaySettings group, and the display setting is
                                            // matched by Id within that group only.
                                            foreach (DeviceDisplaySetting subDsg in duipd.DisplaySettingsGroups[settingGroupId].DisplaySettings)
                                            {
                                                if (subDsg.Id == att.Value)
                                                {
                                                    dds = subDsg;
                                                    break;
                                                }
                                            }
                                            break;
                                        case "Type":
                                            dds.Type = att.Value;
                                            break;
                                        case "ValueType":
                                            // ResolveType maps the text to a CLR type, and
                                            // CurrentValue, which ProcessDisplaySettingGroup
                                            // stored as text, is converted to match. For example,
                                            // ValueType "decimal" with CurrentValue "7.5" gives
                                            // 7.5m whatever the UI culture, because en-US number
                                            // formatting is used.
                                            dds.ValueType = ResolveType(att.Value);
                                            type = dds.ValueType;
                                            switch (att.Value)
                                            {
                                                case "int":
                                                    dds.CurrentValue = Int32.Parse(Convert.ToString(dds.CurrentValue));
                                                    break;
                                                case "decimal":
                                                    //in order to provide country independant formatting we have to replace the "," with a "." otherwise setting the decimal crashes
                                                    CultureInfo culture = new CultureInfo("en-US");
                                                    dds.CurrentValue = Decimal.Parse(Convert.ToString(dds.CurrentValue), culture.NumberFormat);
                                                    break;
                                            }
                                            break;
                                        case "Min":
                                            dds.Min = att.Value;
                                            break;
                                        case "Max":
                                            dds.Max = att.Value;
                                            break;
                                        case "Increment":
                                            dds.Increment = att.Value;
                                            break;
                                        default: Log.LogDebug("Unknown Setting Attribute: " + att.Name, MethodBase.GetCurrentMethod().DeclaringType);
                                            break;
                                    }
                                }
                                catch (System.NullReferenceException nx)
                                {
                                    // Both exceptions are rewrapped with the attribute value and
                                    // the full model, circuit, mode and mode attribute context.
                                    // Other exceptions pass through unchanged.
                                    throw new EncoreNetException("Unable to find a Setting corresponding to the DisplaySetting with ID " + att.Value + " in the device definition for " + model + " with CircuitType " + circuitType + ", Mode " + mode + ", and ModeAttribute " + modeAttribute + ".", nx, MethodBase.GetCurrentMethod().DeclaringType);
                                }
                                catch (System.InvalidCastException ice)
                                {
                                    throw new EncoreNetException("Invalid cast while creating a DisplaySetting with ID " + att.Value + " in the device definition for " + model + " with CircuitType " + circuitType + ", Mode " + mode + ", and ModeAttribute " + modeAttribute + ".", ice, MethodBase.GetCurrentMethod().DeclaringType);
                                }
                            }//End foreach attribute

                            //Loop through all of the children of each Setting node, which should be Option nodes and populate each one in the DeviceDisplaySetting Values object
                            foreach (XElement option in setting.Elements())
                            {
                                string key = string.Empty;
                                Object val = null;
                                foreach (XAttribute att in option.Attributes())
                                {
                                    switch (att.Name.ToString())
                                    {
                                        case "Key":
                                            key = att.Value;
                                            break;
                                        case "Value":
                                            // Option values are parsed using the local type set
                                            // from ValueType above, so options can be parsed only
                                            // when the Setting carries a ValueType attribute.
                                            switch (type.ToString())
                                            {
                                                case "System.Int32":
                                                    int parsedInt = 0;
                                                    if (Int32.TryParse(att.Value, out parsedInt))
                                                    {
                                                        val = parsedInt;
                                                    }
                                                    else
                                                    {
                                                        continue;
                                                    }
                                                    break;
                                                case "System.Decimal":
                                                    decimal parsedDecimal = new Decimal(0);
                                                    //in order to provide country independant formatting we have to replace the "," with a "." otherwise setting the decimal crashes
                                                    CultureInfo culture = new CultureInfo("en-US");
                                                    // NumberStyles.Any with en-US formatting accepts
                                                    // thousands separators and signs; for example,
                                                    // "1,000.5" parses as 1000.5.
                                                    if (Decimal.TryParse(att.Value, NumberStyles.Any, culture.NumberFormat, out parsedDecimal))
                                                    {
                                                        val = parsedDecimal;
                                                    }
                                                    else
                                                    {
                                                        continue;
                                                    }
                                                    break;
                                                case "System.String":
                                                    val = att.Value;
                                                    break;
                                            }
                                            break;
                                    }
                                }
                                // Each Option becomes one key and value pair on the setting, in
                                // document order.
                                KeyValuePair<string, Object> kvp = new KeyValuePair<string, object>(key, val);
                                dds.AddValue(kvp);
                            }
                        }
                    }
                }
            }

            return duipd;
        }

        /// <summary>
        /// Reads a DisplaySettings element's layout attributes and turns each child element into a
        /// DeviceDisplaySetting with text, flag and ordering attributes.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Int32.TryParse(System.String,System.Int32@)")]
        private DeviceDisplaySettingGroup ProcessDisplaySettingGroup(XElement element)
        {
            DeviceDisplaySettingGroup group = new DeviceDisplaySettingGroup();

            int intValue;
            //Loop through all of the attributes of the DisplaySettingGroup node.
            foreach (XAttribute att in element.Attributes())
            {
                // intValue is reset for each attribute, and TryParse writes 0 on failure. So a
                // non-numeric VOrder, HOrder or ColumnSpan becomes 0.
                intValue = 0;
                switch (att.Name.ToString())
                {
                    case "Id":
                        group.Id = att.Value;
                        break;
                    case "VOrder":
                        int.TryParse(att.Value, out intValue);
                        group.VOrder = intValue;
                        break;
                    case "HOrder":
                        int.TryParse(att.Value, out intValue);
                        group.HOrder = intValue;
                        break;
                    case "ColumnSpan":
                        int.TryParse(att.Value, out intValue);
                        group.ColumnSpan = intValue;
                        break;
                    case "OptionalFeatureRequired":
                        group.OptionalFeatureRequired = att.Value;
                        break;
                    case "ReportDisplayed":
                        // Convert.ToBoolean throws FormatException for text other than true or
                        // false in any case. So a malformed ReportDisplayed, HasPresentationRules
                        // or Optional fails the load.
                        group.ReportDisplayed = Convert.ToBoolean(att.Value);
                        break;
                    default: Log.LogDebug("Unknown Display Setting Group Attribute: " + att.Name, MethodBase.GetCurrentMethod().DeclaringType);
                        break;
                }
            }

            //Loop through all of the children of the DisplaySettingGroup node
            foreach (XElement settingElement in element.Elements())
            {
                DeviceDisplaySetting setting = new DeviceDisplaySetting();

                foreach (XAttribute att in settingElement.Attributes())
                {
                    switch (att.Name.ToString())
                    {
                        case "Id":
                            setting.Id = att.Value;
                            break;
                        case "CurrentValue":
                            setting.CurrentValue = att.Value;
                            break;
                        case "Enabled":
                            // Enabled and Visible are true only for the exact text "true".
                            // Optional and HasPresentationRules use Convert.ToBoolean and so also
                            // accept "True".
                            setting.Enabled = (att.Value == "true");
                            break;
                        case "Visible":
                            setting.Visible = (att.Value == "true");
                            break;
                        case "DisplaySequence":
                            // CurrentValue is kept as text here, and ProcessPrescriptionDefinition
                            // converts it once the ValueType is known. DisplaySequence is what
                            // OrderDeviceSettings sorts by, and non-numeric text makes
                            // Convert.ToInt32 throw.
                            setting.DisplaySequence = Convert.ToInt32(att.Value);
                            break;
                        case "ToolTipID":
                            setting.ToolTipID = att.Value;
                            break;
                        case "HasPresentationRules":
                            setting.HasPresentationRules = Convert.ToBoolean(att.Value);
                            break;
                        case "Optional":
                            setting.Optional = Convert.ToBoolean(att.Value);
                            break;
                        default: Log.LogDebug("Unknown Display Setting Attribute: " + att.Name, MethodBase.GetCurrentMethod().DeclaringType);
                            break;
                    }
                }
                group.DisplaySettings.Add(setting);
            }

            return group;
        }

        /// <summary>
        /// Loads and validates the definition once, and every section below is read from that
        /// single tree.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "DisplaySetting")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ModeAttribute")]
        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "CircuitType")]
        private DeviceUIPrescriptionDefinition GetDeviceDefinition(Type type, string model, string circuitType, string mode, string modeAttribute, bool getPresentationRules)
        {
            XElement xml = LoadDeviceDefinitionXML(model);

            return ProcessDeviceDefinition(type, model, circuitType, mode, modeAttribute, getPresentationRules, xml);

        }

        private DeviceUIPrescriptionDefinition ProcessDeviceDefinition(Type type, string model, string circuitType, string mode, string modeAttribute, bool getPresentationRules, XElement xml)
        {
            // One parser serves both the validation and the presentation rules of this definition.
            RuleType ruleTypeObject = new RuleType(type);
            RuleParser ruleParserVar = new RuleParser(ruleTypeObject.Type, ruleTypeObject.ParseSubstitutions);


            // Groups and settings are built first, and the rule sets are built separately and
            // attached afterwards.
            DeviceUIPrescriptionDefinition duipd = this.ProcessPrescriptionDefinition(xml, model, circuitType, mode, modeAttribute);

            //Setup empty rulesets for validation and presentation
            RuleSet deviceValidationRules = new RuleSet();

            // Validation rules use the same Mode filter. Each gets an empty then-list,
            // AddValidationError with its Id as the else statement, and priority 0.
            foreach (XElement element in xml.Elements())
            {
                //in Model
                var xmlAssocisteValidationRule = element.Descendants("Mode").
                                           Where(children => children.Parent.Attribute("Id").Value == circuitType &&
                                                                children.Attribute("Id").Value == mode &&
                                                                children.Element("ModeAttribute").Attribute("Id").Value == modeAttribute).
                                           Select(children => new { ValidationRules = children.Descendants("ValidationRule") }
                                           );


                foreach (var it in xmlAssocisteValidationRule)
                {

                    foreach (XElement temp in it.ValidationRules)
                    {
                        // Set default values
                        string ruleId = string.Empty;
                        string thenStatement = string.Empty;
                        string elseStatement = string.Empty;
                        string conditionString = string.Empty;

                        foreach (XAttribute att in temp.Attributes())
                        {
                            switch (att.Name.ToString())
                            {
                                case "Id":
                                    ruleId = att.Value;
                                    break;
                                case "Condition":
                                    conditionString = SubstituteTokens(att.Value);
                                    break;
                            }
                        }

                        // Create the error message if the condition was not met.
                        elseStatement = "AddValidationError(\"" + ruleId + "\")";

                        // A rule that does not parse aborts the whole definition, and the message
                        // names the rule Id.
                        try
                        {
                            Rule rule = new Rule(ruleId, ruleParserVar.ParseCondition(conditionString),
                                            ruleParserVar.ParseStatementList(thenStatement),
                                            ruleParserVar.ParseStatementList(elseStatement));
                            rule.Priority = 0;

                            deviceValidationRules.Rules.Add(rule);
                        }
                        catch (System.Exception ex)
                        {
                            string ruleIdString = string.Empty;
                            if (ruleId != null)
                            {
                                ruleIdString = ruleId;
                            }

                            throw new EncoreNetException("Error adding validation rule id: " + ruleIdString, ex);
                        }
                    }
                } // foreach model


            }

            // When getPresentationRules is false an empty set is attached, so
            // DevicePresentetionRules is never left unassigned.
            RuleSet devicePresentetionRules = new RuleSet();
            // Only retrieve the presentation rules from the xml if it has been requested to do so.
            if (getPresentationRules == true)
            {
                // Get Presentation Rules
                foreach (XElement element in xml.Elements())
                {
                    //in Model
                    var xmlAssocisteValidationRule = element.Descendants("Mode").
                                               Where(children => children.Parent.Attribute("Id").Value == circuitType &&
                                                                    children.Attribute("Id").Value == mode &&
                                                                    children.Element("ModeAttribute").Attribute("Id").Value == modeAttribute).
                                               Select(children => new { PresentationRules = children.Descendants("PresentationRule") }
                                               );


                    foreach (var it in xmlAssocisteValidationRule)
                    {
                        foreach (XElement temp in it.PresentationRules)
                        {
                            // Set default values
                            string ruleId = string.Empty;
                            string trigger = string.Empty;
                            string condition = string.Empty;
                            string thenStatement = string.Empty;
                            string elseStatement = string.Empty;

                            // Attribute names here are compared case-insensitively, unlike those
                            // of validation rules. Then and Else are taken from the XML instead of
                            // being generated.
                            foreach (XAttribute att in temp.Attributes())
                            {
                                switch (att.Name.ToString().ToUpperInvariant())
                                {
                                    case "ID":
                                        ruleId = att.Value;
                                        break;
                                    case "TRIGGER":
                                        trigger = att.Value;
                                        break;
                                    case "CONDITION":
                                        condition = SubstituteTokens(att.Value);
                                        break;
                                    case "THEN":
                                        thenStatement = SubstituteTokens(att.Value);
                                        break;
                                    case "ELSE":
                                        elseStatement = SubstituteTokens(att.Value);
                                        break;
                                }
                            }

                            try
                            {
                                Rule rule = new Rule(ruleId, ruleParserVar.ParseCondition(condition),
                                                           ruleParserVar.ParseStatementList(thenStatement),
                                                           ruleParserVar.ParseStatementList(elseStatement));
                                // The Trigger text is kept in the rule's Description, the only
                                // place this method stores it.
                                rule.Description = trigger;
                                rule.Priority = 0;
                                devicePresentetionRules.Rules.Add(rule);
                            }
                            catch (System.Exception ex)
                            {
                                string ruleIdString = string.Empty;
                                if (ruleId != null)
                                {
                                    ruleIdString = ruleId;
                                }

                                throw new EncoreNetException("Error getting presentation rule id: " + ruleIdString, ex);
                            }
                        }
                    }// foreach model
                }
            }

            // Assigned before CreateRulesFromSettings, which appends the generated checks to this
            // same set.
            duipd.DeviceValidationRules = deviceValidationRules;
            duipd.DevicePresentetionRules = devicePresentetionRules;

            // The order matters. Unsupported groups are removed first so that no rules are
            // generated for them, and sorting runs last on the groups that remain.
            this.RemoveUnsupportGroups(duipd);

            this.CreateRulesFromSettings(duipd, type);

            this.OrderDeviceSettings(duipd);

            return duipd;
        }

        private XElement LoadSerailNumberValidationXML(string serialNumberType)
        {
            string serialNumberValidationDefinition = _deviceDefinitionDataAccess.GetSerialNumberValidationDefinition(serialNumberType);

            // A null or empty stored definition is not treated as an error. A placeholder element
            // with no children is returned, and the caller produces an empty rule set.
            if (String.IsNullOrEmpty(serialNumberValidationDefinition))
            {
                return new XElement("EmptySerialNumberValidationDefintion");
            }

            Decryptor decryptor = new Decryptor(EncryptionAlgorithm.Rijndael);
            decryptor.IV = s_IV;

            byte[] defintionEncyripted = Convert.FromBase64String(serialNumberValidationDefinition);

            if (defintionEncyripted.Length == 0)
            {
                throw new EncoreNetException("Unable to locate serial number validation definition XSD", MethodBase.GetCurrentMethod().DeclaringType);
            }

            byte[] definition = decryptor.Decrypt(defintionEncyripted, s_key);

            string definitionString = Encoding.UTF8.GetString(definition);

            // Checked against the SerialNumberValidator schema, decrypted the same way as the
            // other schemas.
            string schemaString = _deviceDefinitionDataAccess.GetSchema("SerialNumberValidator");

            byte[] schemaEncyripted = Convert.FromBase64String(schemaString);

            byte[] schema = decryptor.Decrypt(schemaEncyripted, s_key);

            string schemaDefintion = Encoding.UTF8.GetString(schema);

            if (schemaDefintion.Length == 0)
            {
                throw new EncoreNetException("Unable to locate serial number validation definition XSD", MethodBase.GetCurrentMethod().DeclaringType);
            }

            ValidationResults validatonResults = Encore.Utilities.XmlSchemaValidator.ValidateXml(definitionString, schemaDefintion);

            if (validatonResults.IsValid == false)
            {
                throw new EncoreNetException("Schema validation failed for serial number validation definition XML"
                                             + serialNumberType + " with " + validatonResults.Count
                                             + " errors. The first error is: " + validatonResults.ElementAt<ValidationResult>(0).Message,
                                             MethodBase.GetCurrentMethod().DeclaringType);
            }

            XElement xml = XElement.Parse(definitionString);

            return xml;
        }

        private void RemoveUnsupportGroups(DeviceUIPrescriptionDefinition duipd)
        {
            // Ids are gathered first and removed afterwards, because a Dictionary cannot be
            // changed while its Values are being enumerated.
            List<string> remove = new List<string>();
            foreach (DeviceDisplaySettingGroup group in duipd.DisplaySettingsGroups.Values)
            {
                // Groups with no OptionalFeatureRequired are always kept. For example, a group
                // needing "Humidifier" is dropped when that name is not in _supportedGroups.
                if (!string.IsNullOrEmpty(group.OptionalFeatureRequired) && !_supportedGroups.Contains(group.OptionalFeatureRequired))
                {
                    remove.Add(group.Id);
                }
            }

            foreach (string removeId in remove)
            {
                duipd.DisplaySettingsGroups.Remove(removeId);
            }
        }

        /// <summary>
        /// Maps both definition type names and CLR names to CLR types. "float" maps to decimal, so
        /// float settings are held as decimal, and any other name gives null.
        /// </summary>
        private static Type ResolveType(string type)
        {
            switch (type)
            {
                case "byte":
                case "System.Byte":
                    return typeof(byte);
                case "int":
                case "System.Int32":
                    return typeof(int);
                case "decimal":
                case "float":
                case "System.Decimal":
                    return typeof(decimal);
                case "string":
                case "System.String":
                    return typeof(string);
            }

            return null;
        }

        #endregion
        #endregion
    }
}
