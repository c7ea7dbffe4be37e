using System;
using System.Collections.Generic;
using System.Linq;
using Encore.DataContainers.Prescription;
using System.IO;
using System.Workflow.Activities.Rules;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq.Expressions;


namespace Encore.BL.DeviceDefinition.Parser
{
    /// <summary>
    /// Holds the helper methods that will cache the constant data as a static variable.
    /// </summary>
    public static class DeviceDefinitionUtilities
    {
        /// <summary>
        /// One lock guards every cache below, and each miss runs the parser while holding it. The
        /// first load of any entry therefore stalls lookups in all caches until it finishes.
        /// </summary>
        private static object deviceDefinitionLock;
        private static Dictionary<string, Dictionary<string, string>> translations;

        private static Dictionary<string, DeviceUIPrescriptionDefinition> deviceDefinitions;
        private static Dictionary<string, RuleSet> deviceValidationRules;
        private static Dictionary<string, List<string>> circuitTypes;
        private static Dictionary<string, List<string>> unitModeAttributes;
        private static Dictionary<string, Dictionary<string, string>> unitModeDictionary;
        private static Dictionary<string, List<string>> unitModeList;
        private static Dictionary<string, List<string>> unitModelNumbers;
        private static Dictionary<string, List<string>> supportedTransportTypes;
        private static Dictionary<string, EncodingDefinition> encodingDefinitions;
        private static Dictionary<string, Dictionary<string, KeyValuePair<string, string>>> supportedEncodings;
        private static Dictionary<string, RuleSet> serialNumberValidationRules;
        private static Dictionary<string, string> serialNumberTypeForDevices;
        private static Dictionary<string, EncodingDefinition> parameterEncodingDefinitions;
        private static Dictionary<string, IDictionary<string, ConfigurationParamter>> supportedConfigurationParameters;
        private static Dictionary<string, List<CountryParameter>> countryInformation;
        private static Dictionary<string, DeviceCategory> deviceCategories;

        /// <summary>
        /// Key parts are joined with "|". String.Format writes a null argument as an empty string,
        /// so null and "" share a cache entry. A Type argument formats as its full name; with model
        /// "M1", circuit "C1", mode "Mo" and attribute "A1" the key is "&lt;type full
        /// name&gt;|M1|C1|Mo|A1".
        /// </summary>
        private const string deviceDefinitionsKey = "{0}|{1}|{2}|{3}|{4}";
        /// <summary>
        /// Same format as deviceDefinitionsKey, but it indexes a separate dictionary, so the two
        /// never collide.
        /// </summary>
        private const string deviceValidationKey = "{0}|{1}|{2}|{3}|{4}";
        private const string unitModeAttributesKey = "{0}|{1}|{2}";
        private const string unitModeListKey = "{0}|{1}";
        private const string encodingDefinitionsKey = "{0}|{1}|{2}|{3}|{4}|{5}";
        private const string supportedEncodingsKey = "{0}|{1}|{2}|{3}";
        private const string serialNumberValidationKey = "{0}|{1}";
        /// <summary>
        /// The configuration parameter extends the six-part encoding key and has its own
        /// dictionary, so the two GetEncodingDefinition overloads never share entries.
        /// </summary>
        private const string parameterEncodingDefinitionsKey = "{0}|{1}|{2}|{3}|{4}|{5}|{6}";
        private const string supportedConfigKey = "{0}|{1}|{2}|{3}";

        /// <summary>
        /// Initializes all the required dictionaries during static initialization.
        /// </summary>
        static DeviceDefinitionUtilities()
        {
            InitializeDictionaries();
        }

        /// <summary>
        /// Initializes all the required dictionaries during static initialization
        /// </summary>
        private static void InitializeDictionaries()
        {
            // Runs from the static constructor, which completes before any static member is used,
            // so the lock and caches always exist on the first call.
            deviceDefinitionLock = new object();
            deviceDefinitions = new Dictionary<string, DeviceUIPrescriptionDefinition>();
            deviceValidationRules = new Dictionary<string, RuleSet>();
            circuitTypes = new Dictionary<string, List<string>>();
            unitModeAttributes = new Dictionary<string, List<string>>();
            unitModeDictionary = new Dictionary<string, Dictionary<string, string>>();
            unitModeList = new Dictionary<string, List<string>>();
            unitModelNumbers = new Dictionary<string, List<string>>();
            supportedTransportTypes = new Dictionary<string, List<string>>();
            encodingDefinitions = new Dictionary<string, EncodingDefinition>();
            supportedEncodings = new Dictionary<string, Dictionary<string, KeyValuePair<string, string>>>();
            serialNumberValidationRules = new Dictionary<string, RuleSet>();
            translations = new Dictionary<string, Dictionary<string, string>>();
            serialNumberTypeForDevices = new Dictionary<string, string>();
            parameterEncodingDefinitions = new Dictionary<string, EncodingDefinition>();
            supportedConfigurationParameters = new Dictionary<string, IDictionary<string, ConfigurationParamter>>();
            countryInformation = new Dictionary<string, List<CountryParameter>>();
            deviceCategories = new Dictionary<string, DeviceCategory>();
        }

        /// <summary>
        /// Returns a DeviceCategory for the specified model.
        /// </summary>
        /// <param name="model">Model number of the device for which the device categoty is retrieved.</param>
        /// <returns>DeviceCategory for the specified model.</returns>
        public static DeviceCategory GetDeviceCategory(string model)
        {
            DeviceCategory deviceCategory = DeviceCategory.Pump;

            lock (deviceDefinitionLock)
            {
                // A null model throws ArgumentNullException from the dictionary. A parser result
                // is stored even when null and is then returned on every later call without
                // parsing again. If the parser throws, nothing is stored and the next call tries
                // again.
                if (!deviceCategories.ContainsKey(model))
                {
                    // A parser is created only on a miss; cache hits never create one.
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    deviceCategories.Add(model, parser.GetDeviceCategory(model));
                }

                deviceCategory = deviceCategories[model];
            }

            return deviceCategory;
        }

        /// <summary>
        /// Returns the list of country information objects.
        /// </summary>
        /// <param name="model">Model number of the device for which the country inforamtion is retrieved.</param>
        /// <returns>List of country inforamtion objects.</returns>
        public static List<CountryParameter> GetCountryInformation(string model)
        {
            List<CountryParameter> countryInfo = null;

            lock (deviceDefinitionLock)
            {
                if (!countryInformation.ContainsKey(model))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    countryInformation.Add(model, parser.GetCountryInformation(model));
                }

                countryInfo = countryInformation[model];
            }

            // The cached list itself is returned, not a copy, and it is read outside the lock;
            // callers must treat it as read-only.
            return countryInfo;
        }

        public static IList<string> GetSupportedConfigurationParameters(string model, string circuitType, string mode, string modeAttribute)
        {
            // ToList copies the keys, so the returned list can be changed without touching the
            // cached dictionary.
            return GetSupportedConfigurationParameterObjects(model, circuitType, mode, modeAttribute).Keys.ToList();
        }

        /// <summary>
        /// Returns a list of configuration parameters that are supported in the specified combination of model, circuit type, mode and attribute.
        /// </summary>
        /// <param name="model">Model number of the device for which the supported configurations are retrieved.</param>
        /// <param name="circuitType">Circuit type of the infusion for which the supported configurations are retrieved.</param>
        /// <param name="mode">Mode of the infusion for which the supported configurations are retrieved.</param>
        /// <param name="modeAttribute">Mode attribute of the infusion for which the supported configurations are retrieved.</param>
        /// <returns>List of configuration parameters that are supported in the specified combination of model, circuit type, mode and attribute.</returns>
        public static IDictionary<string, ConfigurationParamter> GetSupportedConfigurationParameterObjects(string model, string circuitType, string mode, string modeAttribute)
        {
            IDictionary<string, ConfigurationParamter> config = null;

            lock (deviceDefinitionLock)
            {
                string key = String.Format(supportedConfigKey, model, circuitType, mode, modeAttribute);

                if (!supportedConfigurationParameters.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    supportedConfigurationParameters.Add(key, parser.GetSupportedConfigurationParameterObjects(model, circuitType, mode, modeAttribute));
                }

                config = supportedConfigurationParameters[key];
            }

            // The cached dictionary is shared by all callers with the same key; it must not be
            // modified.
            return config;
        }

        /// <summary>
        /// Returns the name of the object containing serial number validation rules
        /// </summary>
        /// <param name="model">Model number of the device for which the object containing serial number validation rules are retrieved.</param>
        /// <returns>Name of the object containing serial number validation rules</returns>
        public static string GetSerialNumberType(string model)
        {
            string serialNumberType = null;


            lock (deviceDefinitionLock)
            {

                if (!serialNumberTypeForDevices.ContainsKey(model))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    serialNumberTypeForDevices.Add(model, parser.GetSerialNumberType(model));
                }

                serialNumberType = serialNumberTypeForDevices[model];
            }

            return serialNumberType;
        }

        /// <summary>
        /// Returns the dictionary containing all the required UI nodes identified by their unique tags.
        /// </summary>
        /// <param name="culture">Language culture for which the translations needs to be retrieved</param>
        /// <returns>Dictionary containing all the required UI nodes identified by their unique tags.</returns>
        public static Dictionary<string, string> GetTranslations(System.Globalization.CultureInfo culture)
        {
            Dictionary<string, string> text = null;
            string key = null;

            lock (deviceDefinitionLock)
            {
                // Brazilian Portuguese keeps its own entry. Every other culture is keyed by its
                // full name, since the parser picks the language from it: "fr-CA" and "fr-FR"
                // read different languages.
                if (culture.Name.Contains("pt-BR"))
                {
                    key = "pt-br";
                }
                else
                {
                    key = culture.Name.ToLower();
                }

                if (!translations.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    translations.Add(key, parser.GetTranslations(culture));
                }

                text = translations[key];
            }

            // The cached dictionary is returned directly and is shared by every caller of the
            // same culture.
            return text;
        }


        /// <summary>
        /// Returns a copy of the ruleset containing the device definition rules
        /// </summary>
        /// <param name="model">Model number of the device for which the device definition rules are retrieved.</param>
        /// <param name="circuitType">Circuit type contained in the infusion for which the device definition rules are retrieved.</param>
        /// <param name="mode">Mode of the infusion for which the device definition rules are retrieved.</param>
        /// <param name="modeAttribute">Mode attribute of the infusion for which the device definition rules are retrieved.</param>
        /// <returns>Ruleset containing the device definition rules</returns>
        public static RuleSet GetDeviceUIPresentationRules(string model, string circuitType, string mode, string modeAttribute)
        {
            RuleSet rules = null;

            // Always get the device definition for the container type "Prescription"
            Type type = typeof(DeviceDefinitionBO);

            lock (deviceDefinitionLock)
            {
                string key = String.Format(deviceDefinitionsKey, type, model, circuitType, mode, modeAttribute);

                if (!deviceDefinitions.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    deviceDefinitions.Add(key, parser.GetDeviceDefinition(type, model, circuitType, mode, modeAttribute));
                }

                DeviceUIPrescriptionDefinition deviceUIPrescriptionDefinition = deviceDefinitions[key];

                // Clone gives each caller its own RuleSet, so changes to it do not reach the
                // cached definition used by later calls.
                rules = deviceUIPrescriptionDefinition.DevicePresentetionRules.Clone();
            }

            return rules;
        }
        
        /// <summary>
        /// Returns a copy of the DeviceUIPrescriptionDefinition containing the device definition object DAG and ruleset
        /// </summary>
        /// <param name="type">Type of the device definition</param>
        /// <param name="model">Model number of the device for which the device definition rules are retrieved.</param>
        /// <param name="circuitType">Circuit type contained in the infusion for which the device definition rules are retrieved.</param>
        /// <param name="mode">Mode of the infusion for which the device definition rules are retrieved.</param>
        /// <param name="modeAttribute">Mode attribute of the infusion for which the device definition rules are retrieved.</param>
        /// <returns>DeviceUIPrescriptionDefinition containing the device definition rules and DAG</returns>
        public static DeviceUIPrescriptionDefinition GetDeviceDefinition(Type type, string model, string circuitType, string mode, string modeAttribute)
        {
            DeviceUIPrescriptionDefinition deviceUIPrescriptionDefinition = null;

            lock (deviceDefinitionLock)
            {
                string key = String.Format(deviceDefinitionsKey, type, model, circuitType, mode, modeAttribute);

                if (!deviceDefinitions.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    deviceDefinitions.Add(key, parser.GetDeviceDefinition(type, model, circuitType, mode, modeAttribute));
                }

                // Unlike most lookups here, callers receive the result of Clone rather than the
                // cached object.
                deviceUIPrescriptionDefinition = deviceDefinitions[key].Clone();
            }

            return deviceUIPrescriptionDefinition;
        }
        
        /// <summary>
        /// Returns the ruleset containing the device validation rules
        /// </summary>
        /// <param name="type">Type of the device definition</param>
        /// <param name="model">Model number of the device for which the device validation rules are retrieved.</param>
        /// <param name="circuitType">Circuit type contained in the infusion for which the device validation rules are retrieved.</param>
        /// <param name="mode">Mode of the infusion for which the device validation rules are retrieved.</param>
        /// <param name="modeAttribute">Mode attribute of the infusion for which the device validation rules are retrieved.</param>
        /// <returns>Ruleset containing the device validation rules</returns>
        public static RuleSet GetDeviceValidationRules(Type type, string model, string circuitType, string mode, string modeAttribute)
        {
            RuleSet rules = null;

            lock (deviceDefinitionLock)
            {
                string key = String.Format(deviceValidationKey, type, model, circuitType, mode, modeAttribute);

                if (!deviceValidationRules.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    deviceValidationRules.Add(key, parser.GetDeviceValidationRules(type, model, circuitType, mode, modeAttribute));
                }

                // Returned without cloning: every caller gets the same RuleSet instance, so it
                // must not be modified.
                rules = deviceValidationRules[key];
            }

            return rules;
        }

        /// <summary>
        /// Returns the list of circuit types that are supported in the specified model
        /// </summary>
        /// <param name="model">Model number of the device for which the supported circuit types are retrieved.</param>
        /// <returns>List of supported circuit types</returns>
        public static List<string> GetCircuitTypes(string model)
        {
            List<string> circuitTypeList = null;

            lock (deviceDefinitionLock)
            {
                if (!circuitTypes.ContainsKey(model))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    circuitTypes.Add(model, parser.GetCircuitTypes(model));
                }

                circuitTypeList = circuitTypes[model];
            }

            // Shared cached list; changes would be seen by every later caller for this model.
            return circuitTypeList;
        }

        /// <summary>
        /// Returns the list of mode attributes that can be used with the specified combination of model, circuit type and mode
        /// </summary>
        /// <param name="model">Model number of the device for which the supported mode attributes are retrieved.</param>
        /// <param name="circuitType">Circuit type contained in the infusion for which the supported mode attributes are retrieved.</param>
        /// <param name="mode">Mode of the infusion for which the supported mode attributes are retrieved.</param>
        /// <returns>List of supported mode attributes</returns>
        public static List<string> GetUnitModeAttributes(string model, string circuitType, string mode)
        {
            List<string> modeAttributeList = null;

            lock (deviceDefinitionLock)
            {
                string key = String.Format(unitModeAttributesKey, model, circuitType, mode);
                if (!unitModeAttributes.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    unitModeAttributes.Add(key, parser.GetUnitModeAttributes(model, circuitType, mode));
                }

                modeAttributeList = unitModeAttributes[key];
            }

            return modeAttributeList;
        }

        /// <summary>
        /// Returns a Dictionary contaning the list of all unit modes as keys and the list of corresponding unit modeattributes as value separated by a |.
        /// </summary>
        /// <param name="model">Model number of the device for which the supported unit modes are retrieved.</param>
        /// <returns>Returns a dictionary of supported unit modes as keys and the corresponding unit mode attributes as values for the specified model.</returns>
        public static Dictionary<string, string> GetUnitModes(string model)
        {
            Dictionary<string, string> unitModes = null;

            lock (deviceDefinitionLock)
            {
                // The parser translates the mode names for the thread's UI culture, so each culture keeps its own entry.
                string key = String.Format(unitModeListKey, model, System.Globalization.CultureInfo.CurrentUICulture.Name);
                if (!unitModeDictionary.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    unitModeDictionary.Add(key, parser.GetUnitModes(model));
                }

                unitModes = unitModeDictionary[key];
            }

            return unitModes;
        }

        /// <summary>
        /// Returns the list of unit modes that are supported in the specified combination of model and circuit type
        /// </summary>
        /// <param name="model">Model number of the device for which the supported unit modes are retrieved.</param>
        /// <param name="circuitType">Circuit type contained in the infusion for which the supported unit modes are retrieved.</param>
        /// <returns>List of supported unit modes</returns>
        public static List<string> GetUnitModes(string model, string circuitType)
        {
            List<string> unitModes = null;

            lock (deviceDefinitionLock)
            {
                string key = String.Format(unitModeListKey, model, circuitType);
                if (!unitModeList.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    unitModeList.Add(key, parser.GetUnitModes(model, circuitType));
                }

                unitModes = unitModeList[key];
            }

            return unitModes;
        }

        /// <summary>
        /// Returns the list of unit model numbers that are supported for the specified model
        /// </summary>
        /// <param name="model">Model number of the device for which the supported unit model numbers are retrieved.</param>
        /// <returns>List of unit model numbers</returns>
        public static List<string> GetUnitModelNumbers(string model)
        {
            List<string> unitModels = null;

            lock (deviceDefinitionLock)
            {
                if (!unitModelNumbers.ContainsKey(model))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    unitModelNumbers.Add(model, parser.GetUnitModelNumbers(model));
                }

                unitModels = unitModelNumbers[model];
            }

            return unitModels;
        }

        /// <summary>
        /// Returns the list of transport types that are supported for the specified model
        /// </summary>
        /// <param name="model">Model number of the device for which the supported transport types are retrieved.</param>
        /// <returns>List of supported transport types</returns>
        public static List<string> GetSupportedTransportTypes(string model)
        {
            List<string> transports = null;

            lock (deviceDefinitionLock)
            {
                if (!supportedTransportTypes.ContainsKey(model))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    supportedTransportTypes.Add(model, parser.GetSupportedTransportTypes(model));
                }

                transports = supportedTransportTypes[model];
            }

            return transports;
        }

        /// <summary>
        /// Returns the encoding definition for the specified combination of model, circuit type, mode and attribute
        /// </summary>
        /// <param name="type">Type of the device definition</param>
        /// <param name="model">Model number of the device for which the encoding information are retrieved.</param>
        /// <param name="circuitType">Circuit type contained in the infusion for which the encoding information are retrieved.</param>
        /// <param name="mode">Mode of the infusion for which the encoding information are retrieved.</param>
        /// <param name="modeAttribute">Mode attribute of the infusion for which the encoding information are retrieved.</param>
        /// <param name="transportType">Transport type of the infusion for which the encoding information are retrieved.</param>
        /// <returns>Enocoding definition containing all of the encoding information</returns>
        public static EncodingDefinition GetEncodingDefinition(Type type, string model, string circuitType, string mode, string modeAttribute, string transportType)
        {
            EncodingDefinition encodingDefinition = null;

            lock (deviceDefinitionLock)
            {
                string key = String.Format(encodingDefinitionsKey,
                        type, model, circuitType, mode, modeAttribute, transportType);

                if (!encodingDefinitions.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    encodingDefinitions.Add(key, parser.GetEncodingDefinition(type, model, circuitType, mode, modeAttribute, transportType));
                }

                encodingDefinition = encodingDefinitions[key];
            }

            return encodingDefinition;
        }

        /// <summary>
        /// Returns the encoding definition for the specified combination of model, circuit type, mode and attribute
        /// </summary>
        /// <param name="type">Type of the device definition</param>
        /// <param name="model">Model number of the device for which the encoding information are retrieved.</param>
        /// <param name="circuitType">Circuit type contained in the infusion for which the encoding information are retrieved.</param>
        /// <param name="mode">Mode of the infusion for which the encoding information are retrieved.</param>
        /// <param name="modeAttribute">Mode attribute of the infusion for which the encoding information are retrieved.</param>
        /// <param name="transportType">Transport type of the infusion for which the encoding information are retrieved.</param>
        /// <param name="configurationParameter">Configuration Parameter for which the encoding information are retrieved.</param>
        /// <returns>Enocoding definition containing all of the encoding information</returns>
        public static EncodingDefinition GetEncodingDefinition(Type type, string model, string circuitType, string mode, string modeAttribute, string transportType, string configurationParameter)
        {
            EncodingDefinition encodingDefinition = null;

            lock (deviceDefinitionLock)
            {
                string key = String.Format(parameterEncodingDefinitionsKey,
                        type, model, circuitType, mode, modeAttribute, transportType, configurationParameter);

                if (!parameterEncodingDefinitions.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    parameterEncodingDefinitions.Add(key, parser.GetEncodingDefinition(type, model, circuitType, mode, modeAttribute, transportType, configurationParameter));
                }

                encodingDefinition = parameterEncodingDefinitions[key];
            }

            return encodingDefinition;
        }

        /// <summary>
        /// Returns a list of encoding property names that are supported in the specified combination of model, circuit type, mode and attribute
        /// </summary>
        /// <param name="model">Model number of the device for which the encoding information are retrieved.</param>
        /// <param name="circuitType">Circuit type contained in the infusion for which the encoding information are retrieved.</param>
        /// <param name="mode">Mode of the infusion for which the encoding information are retrieved.</param>
        /// <param name="modeAttribute">Mode attribute of the infusion for which the encoding information are retrieved.</param>
        /// <returns>List of encoding property names that are supported in the specified combination of model, circuit type, mode and attribute</returns>
        public static Dictionary<string, KeyValuePair<string, string>> GetSupportedEncodings(string model, string circuitType, string mode, string modeAttribute)
        {
            Dictionary<string, KeyValuePair<string, string>> properties = null;

            lock (deviceDefinitionLock)
            {
                string key = String.Format(supportedEncodingsKey, model, circuitType, mode, modeAttribute);
                if (!supportedEncodings.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    supportedEncodings.Add(key, parser.GetSupportedEncodings(model, circuitType, mode, modeAttribute));
                }

                properties = supportedEncodings[key];
            }

            return properties;
        }

        /// <summary>
        /// Returns the ruleset containing the serial number validation rules
        /// </summary>
        /// <param name="type">Type of the device definition</param>
        /// <param name="serialNumberType">Serial number type for which the serial number validation rules are retrieved.</param>
        /// <returns>Ruleset containing the serial number validation rules</returns>
        public static RuleSet GetSerialNumberValidationRules(Type type, string serialNumberType)
        {
            RuleSet rules = null;

            lock (deviceDefinitionLock)
            {
                // With serial number type "S1" the key is "<type full name>|S1".
                string key = String.Format(serialNumberValidationKey, type, serialNumberType);

                if (!serialNumberValidationRules.ContainsKey(key))
                {
                    DeviceDefinitionParser parser = new DeviceDefinitionParser();
                    serialNumberValidationRules.Add(key, parser.GetSerialNumberValidationRules(type, serialNumberType));
                }

                rules = serialNumberValidationRules[key];
            }

            return rules;
        }
    }

    #region RuleUtilities
    /// <summary>
    /// Class to store Rule object type metadata
    /// </summary>
    public class RuleType
    {
        /// <summary>
        /// Store the object type
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// Store Properties and sub properties of the object
        /// </summary>
        public List<RuleProperty> Properties { get; set; }

        /// <summary>
        /// Store Methods of the object
        /// </summary>
        public List<RuleMethod> Methods { get; set; }

        /// <summary>
        /// Store Substitutions of the object
        /// </summary>
        public Dictionary<string, string> ParseSubstitutions { get; set; }

        /// <summary>
        /// Store Format substitutions of the object
        /// </summary>
        public Dictionary<string, string> FormatSubstitutions { get; set; }

        /// <summary>
        /// Constructor with type
        /// </summary>
        public RuleType(Type type)
        {
            // Type must be assigned before the Populate calls, which read it. Both substitution
            // dictionaries must exist before CreateSubstitutions fills them.
            Type = type;
            ParseSubstitutions = new Dictionary<string, string>();
            FormatSubstitutions = new Dictionary<string, string>();
            PopulateProperties();
            PopulateMethods();
            CreateSubstitutions();
        }

        /// <summary>
        /// Populate all properties
        /// </summary>
        private void PopulateProperties()
        {
            Properties = GetProperties(Type, null);
        }

        /// <summary>
        /// Get all properties
        /// </summary>
        private List<RuleProperty> GetProperties(Type type, RuleProperty ownerProperty)
        {
            // Flattens the type into leaf properties, depth first and ordered by name at each
            // level. A property whose type is outside "System." and has public properties is not
            // listed itself; its own leaves are listed instead, each pointing back to it through
            // OwnerProperty. There is no depth limit, so a property type that leads back to a type
            // already on the path recurses until the stack is exhausted.
            List<RuleProperty> rules = new List<RuleProperty>();

            RuleProperty parent = null;
            foreach (PropertyInfo property in type.GetProperties().OrderBy(item => item.Name))
            {
                parent = new RuleProperty
                {
                    DeclaringType = type,
                    OwnerProperty = ownerProperty,
                    PropertyInfo = property
                };

                // The "System." test is what makes string, DateTime, Nullable and similar types
                // leaves even though they expose public properties such as Length. Types without
                // public properties, such as enums, are leaves too.
                if (property.PropertyType.GetProperties().Count() == 0
                    || property.PropertyType.FullName.StartsWith("System."))
                {
                    rules.Add(parent);
                }
                else
                {
                    if (!property.PropertyType.FullName.StartsWith("System."))
                        rules.AddRange(GetProperties(property.PropertyType, parent));
                }
            }

            return rules;
        }

        private void PopulateMethods()
        {
            Methods = GetMethods(Type, null);
        }

        /// <summary>
        /// Collects the type's public methods, including static and inherited ones. It then
        /// recurses into the same non-leaf properties that GetProperties expands, so nested methods
        /// carry the owner chain used by FullName. A type's own methods are listed before those
        /// reached through its properties.
        /// </summary>
        private List<RuleMethod> GetMethods(Type type, RuleProperty ownerProperty)
        {
            List<RuleMethod> rules = new List<RuleMethod>();

            foreach (MethodInfo method in type.GetMethods())
            {
                switch (method.Name)
                {
                    case "ToString":
                    case "Equals":
                    case "GetHashCode":
                    case "GetType":
                        break;
                    default:
                        if (!method.Name.StartsWith("get_") && !method.Name.StartsWith("set_") && !method.Name.StartsWith("op_"))
                            rules.Add(new RuleMethod
                            {
                                DeclaringType = type,
                                OwnerProperty = ownerProperty,
                                MethodInfo = method
                            });
                        break;
                }
            }

            RuleProperty parent = null;
            foreach (PropertyInfo property in type.GetProperties().OrderBy(item => item.Name))
            {
                parent = new RuleProperty
                {
                    DeclaringType = type,
                    OwnerProperty = ownerProperty,
                    PropertyInfo = property
                };

                // This is the inverse of the leaf test in GetProperties, so methods are gathered
                // from exactly the types whose properties are flattened.
                if (property.PropertyType.GetProperties().Count() != 0
                    && !property.PropertyType.FullName.StartsWith("System."))
                    rules.AddRange(GetMethods(property.PropertyType, parent));
            }

            return rules;
        }

        /// <summary>
        /// Create substitutions
        /// </summary>
        private void CreateSubstitutions()
        {
            // Clearing first lets this run again without Add throwing on the fixed "this." key.
            ParseSubstitutions.Clear();
            FormatSubstitutions.Clear();
            string key = null;
            // Keys use an enum's short name plus a dot, and values use its full name, so an enum
            // Units in namespace Ns gives "Units." -> "Ns.Units.". When two enums share a short
            // name, the first in property order wins.
            foreach (RuleProperty property in GetProperties(Type, null))
            {
                key = property.PropertyInfo.PropertyType.Name + ".";

                if (property.PropertyInfo.PropertyType.IsEnum && !ParseSubstitutions.ContainsKey(key))
                    ParseSubstitutions.Add(key, property.PropertyInfo.PropertyType.FullName + ".");
            }

            // Maps "this." to nothing and reverses each parse mapping, so "Ns.Units." maps back to
            // "Units.".
            FormatSubstitutions.Add("this.", string.Empty);
            foreach (string s in ParseSubstitutions.Keys)
                FormatSubstitutions.Add(ParseSubstitutions[s], s);
        }

        /// <summary>
        /// Create an object instance to work with objects of this type
        /// </summary>
        public RuleObject CreateObjectInstance()
        {
            // Builds a fresh root instance and records, for each flattened property in Properties
            // order, the object that holds it. SetPropertyValue and GetPropertyValue depend on
            // that map.
            RuleObject ruleObject = new RuleObject(Type);
            // Shared across all properties of this call, so leaves with a common owner resolve to
            // one object.
            Dictionary<RuleProperty, object> ownerObjects = new Dictionary<RuleProperty, object>();

            for (int index = 0; index < Properties.Count; index++)
            {
                object propertyObject = MapObjectProperty(Properties[index], ruleObject, ownerObjects);

                ruleObject.PropertyObjects.Add(Properties[index], propertyObject);
            }

            return ruleObject;
        }

        /// <summary>
        /// Returns the object that holds the given property, not the property's value. For a
        /// top-level property this is the root instance; otherwise it is the value of its owner
        /// property, resolved up the owner chain. A null owner value is created with the declaring
        /// type's public parameterless constructor and written back to its parent. So after the
        /// call every owner on the path is non-null, and owner properties need a setter and a
        /// concrete type with such a constructor.
        /// </summary>
        public object MapObjectProperty(RuleProperty property, RuleObject ruleObject, Dictionary<RuleProperty, object> ownerObjects)
        {
            object propertyObject = null;

            if (property.OwnerProperty == null)
            {
                propertyObject = ruleObject.Instance;
            }
            else if (!ownerObjects.ContainsKey(property.OwnerProperty))
            {
                object parent = MapObjectProperty(property.OwnerProperty, ruleObject, ownerObjects);
                propertyObject = property.OwnerProperty.PropertyInfo.GetValue(parent, null);

                // The DeclaringType of a nested property is its owner's property type, because
                // GetProperties recurses with that type, so the created object matches the owner
                // property.
                if (propertyObject == null)
                    propertyObject = Activator.CreateInstance(property.DeclaringType);

                // ownerObjects is keyed by RuleProperty reference. Siblings share the one owner
                // instance built in GetProperties, so each intermediate object is read or created
                // once per CreateObjectInstance call, and all its leaves write to that same
                // object.
                ownerObjects.Add(property.OwnerProperty, propertyObject);

                // The value is written back even when it was read as non-null, so a missing setter
                // throws here as well.
                property.OwnerProperty.PropertyInfo.SetValue(parent, propertyObject, null);
            }
            else
            {
                propertyObject = ownerObjects[property.OwnerProperty];
            }

            return propertyObject;
        }

        /// <summary>
        /// Execute rule set against the object instance
        /// </summary>
        public void ExecuteRuleSet(RuleObject ruleObject, RuleSet ruleSet)
        {
            // Validation is built for the instance's runtime type on each call, so the rule set
            // must validate against that type. The rules act on the instance in place.
            ruleSet.Execute(new RuleExecution(new RuleValidation(ruleObject.Instance.GetType(), null), ruleObject.Instance));
        }

        /// <summary>
        /// Set property value against obejct instance
        /// </summary>
        public void SetPropertyValue(RuleObject ruleObject, int index, object value)
        {
            // index is a position in Properties, which is flattened and name-ordered. ruleObject
            // must come from CreateObjectInstance on this RuleType so that the holder object is
            // present. Enum values are parsed from value.ToString(), so a member name or its
            // numeric string works and a null value throws. Other types go through
            // Convert.ChangeType, so value must be convertible to the target type.
            object convertedValue;

            if (Properties[index].Type.IsEnum)
                convertedValue = Enum.Parse(Properties[index].Type, value.ToString());
            else
                convertedValue = Convert.ChangeType(value, Properties[index].Type);

            // The value is set on the holder object, which for a nested property is its owner
            // instance rather than the root.
            Properties[index].PropertyInfo.SetValue(ruleObject.PropertyObjects[Properties[index]], convertedValue, null);
        }

        /// <summary>
        /// Get property value from object instance
        /// </summary>
        public object GetPropertyValue(RuleObject ruleObject, int index)
        {
            // Reads from the holder object recorded by CreateObjectInstance, using the same index
            // order as SetPropertyValue.
            return Properties[index].PropertyInfo.GetValue(ruleObject.PropertyObjects[Properties[index]], null);
        }
    }

    /// <summary>
    /// Class to store Rule object instance
    /// </summary>
    public class RuleObject
    {
        /// <summary>
        /// type needs a public parameterless constructor. PropertyObjects starts empty and is
        /// filled by RuleType.CreateObjectInstance.
        /// </summary>
        public RuleObject(Type type)
        {
            Instance = Activator.CreateInstance(type);
            PropertyObjects = new Dictionary<RuleProperty, object>();
        }

        /// <summary>
        /// Store the instance
        /// </summary>
        public object Instance { get; set; }

        /// <summary>
        /// Store the property objects
        /// </summary>
        public Dictionary<RuleProperty, object> PropertyObjects { get; set; }
    }

    /// <summary>
    /// Class to store Rule object property instance
    /// </summary>
    public class RuleProperty
    {
        /// <summary>
        /// Store Property owner
        /// </summary>
        public RuleProperty OwnerProperty { get; set; }

        /// <summary>
        /// Store Property object type
        /// </summary>
        public Type DeclaringType { get; set; }

        /// <summary>
        /// Get Property type
        /// </summary>
        public Type Type { get { return PropertyInfo.PropertyType; } }

        /// <summary>
        /// Get Property name
        /// </summary>
        public string Name { get { return PropertyInfo.Name; } }

        /// <summary>
        /// Property info
        /// </summary>
        public PropertyInfo PropertyInfo { get; set; }

        /// <summary>
        /// Fully qualified .NET Path of the property
        /// </summary>
        public string FullName
        {
            get
            {
                // Walks up the owner chain, so a property B owned by A gives "A.B". Top-level
                // properties have no prefix.
                string fullName = Name;

                RuleProperty parent = OwnerProperty;

                while (parent != null)
                {
                    fullName = parent.Name + "." + fullName;
                    parent = parent.OwnerProperty;
                }

                return fullName;
            }
        }
    }

    /// <summary>
    /// Class to store Rule object method instance
    /// </summary>
    public class RuleMethod
    {
        /// <summary>
        /// Store Method owner
        /// </summary>
        public RuleProperty OwnerProperty { get; set; }

        /// <summary>
        /// Store Method object type
        /// </summary>
        public Type DeclaringType { get; set; }

        /// <summary>
        /// Get Method name
        /// </summary>
        public string Name { get { return MethodInfo.Name; } }

        /// <summary>
        /// Method info
        /// </summary>
        public MethodInfo MethodInfo { get; set; }

        /// <summary>
        /// Fully qualified .NET Path of the method
        /// </summary>
        public string FullName
        {
            get
            {
                // Same form as RuleProperty.FullName: a method M reached through property A gives
                // "A.M".
                string fullName = Name;
                RuleProperty parent = OwnerProperty;
                while (parent != null)
                {
                    fullName = parent.Name + "." + fullName;
                    parent = parent.OwnerProperty;
                }
                return fullName;
            }
        }
    }
    #endregion
}
