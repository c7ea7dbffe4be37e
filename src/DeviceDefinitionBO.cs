#region  Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Workflow.Activities.Rules;
using System.Workflow.ComponentModel.Compiler;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Encore.BL.Infrastructure;
using Encore.BL.Interface;
using Encore.BL.Validation;
using Encore.BL.Validation.Interface;
using Encore.DAL.Interface;
using Encore.DI;
using Encore.DataContainers;
using Encore.DataContainers.Entity;
using Encore.DataContainers.Prescription;
using Encore.DataContainers.Security;
using Encore.Logger;
using Encore.Utilities;

#endregion

namespace Encore.BL.DeviceDefinition.Parser
{
    public class DeviceDefinitionBO : IDeviceRxPresentationRuleHandler
    {
        #region Declarations
        private const string MODEL_NUMBER = "ModelNumber";
        private DeviceUIPrescriptionDefinition _deviceDefinition;
        private List<DeviceDisplaySetting> _displaySettings;
        private readonly RuleSet _presentationRules;
        private readonly string _deviceSerialNumber;
        private int _patientID;
        private decimal? _patientDownloadDeviceFirmwareCache;
        private Dictionary<string, decimal> _deviceSerialNumberFirmwareCache;
        #endregion

        #region Constructor
        public DeviceDefinitionBO(string circuitType, string mode, string modeAttribute, string device)
        {
            _deviceDefinition = DeviceDefinitionUtilities.GetDeviceDefinition(typeof(DeviceDefinitionBO), device, circuitType, mode, modeAttribute);
            _displaySettings = new List<DeviceDisplaySetting>();

            // All groups are flattened into one list. It holds the same setting objects as the
            // definition, so changes through either are shared.
            foreach (var item in _deviceDefinition.DisplaySettingsGroups)
            {
                _displaySettings.AddRange(item.Value.DisplaySettings.ToList());
            }
            _presentationRules = _deviceDefinition.DevicePresentetionRules;
            this._deviceSerialNumberFirmwareCache = new Dictionary<string, decimal>();
        }

        public DeviceDefinitionBO(DeviceUIPrescriptionDefinition deviceDefinition)
        {
            this._deviceDefinition = deviceDefinition;
            this._displaySettings = new List<DeviceDisplaySetting>();
            
            foreach (var item in _deviceDefinition.DisplaySettingsGroups)
            {
                _displaySettings.AddRange(item.Value.DisplaySettings.ToList());
            }
            this._presentationRules = deviceDefinition.DevicePresentetionRules;
            this._deviceSerialNumberFirmwareCache = new Dictionary<string, decimal>();
        }

        public DeviceDefinitionBO(DeviceUIPrescriptionDefinition deviceDefinition, string serialNumber, int patientID)
        {
            this._deviceDefinition = deviceDefinition;
            this._displaySettings = new List<DeviceDisplaySetting>();
            this._deviceSerialNumber = serialNumber;
            this._patientID = patientID;
            foreach (var item in _deviceDefinition.DisplaySettingsGroups)
            {
                _displaySettings.AddRange(item.Value.DisplaySettings.ToList());
            }

            this._presentationRules = deviceDefinition.DevicePresentetionRules;
            this._deviceSerialNumberFirmwareCache = new Dictionary<string, decimal>();
        }

        /// <summary>
        /// This overload has no device definition. Members that touch _deviceDefinition, such as
        /// ProcessSecurity, SetSaveAble or SetSerialNumber, throw on an instance built this way.
        /// </summary>
        public DeviceDefinitionBO(Dictionary<string, DeviceDisplaySettingGroup> displaySettingsGroups, RuleSet presentationRules)
        {
            this._displaySettings = new List<DeviceDisplaySetting>();

            foreach (var item in displaySettingsGroups)
            {
                _displaySettings.AddRange(item.Value.DisplaySettings.ToList());
            }
            this._presentationRules = presentationRules;
            this._deviceSerialNumberFirmwareCache = new Dictionary<string, decimal>();
        }

        public DeviceDefinitionBO(DeviceRxData data, DeviceUIPrescriptionDefinition deviceDefinition, int rank, bool setNullForMissingValue)
            : this(deviceDefinition)
        {
            _patientID = data.PatientID;
            _deviceSerialNumber = data.Equipment.SerialNumber;

            foreach (var item in _deviceDefinition.DisplaySettingsGroups)
            {
                foreach (DeviceDisplaySetting setting in item.Value.DisplaySettings)
                {
                    // Stored Rx values for this rank override the definition's values. ModelNumber
                    // comes from the top-level data field. UseModem and EncoreID keep their
                    // definition values even when setNullForMissingValue is set.
                    if (data.DeviceRxSettings[rank].ContainsKey(setting.Id))
                    {
                        // The definition's setting objects are changed in place, so they no longer
                        // carry the definition's original values.
                        setting.CurrentValue = data.DeviceRxSettings[rank][setting.Id].CurrentValue;
                    }
                    else if (string.Compare(setting.Id, MODEL_NUMBER, true) == 0)
                    {
                        setting.CurrentValue = data.ModelNumber;
                    }
                    else if ((string.Compare(setting.Id, "UseModem", true) != 0) && (string.Compare(setting.Id, "EncoreID", true) != 0))
                    {
                        if (setNullForMissingValue)
                        {
                            setting.CurrentValue = null;  // If setting is not in DeviceRxSettings do not identify as missing value; and leave display item null
                        }
                    }
                }
            }

            this._deviceSerialNumberFirmwareCache = new Dictionary<string, decimal>();
        }
        #endregion

        #region Properties
        public DeviceUIPrescriptionDefinition DeviceDefinition
        {
            get { return _deviceDefinition; }
        }
        
        public List<DeviceDisplaySetting> DisplaySettings
        {
            get { return _displaySettings; }
        }

        public RuleSet PresentationRules
        {
            get { return _presentationRules; }
        }
        
        public int PatientID
        {
            get { return _patientID; }
            set { _patientID = value; }
        }
        #endregion
        
        /// <summary>
        /// Gets the Collection of DeviceRxSettings (not harnessData) to save on the server from the setting collection
        /// </summary>
        /// <returns>DeviceRxData</returns>
        public DeviceRxData GetDevicePrescriptionSettingsOnly()
        {
            DeviceRxData data = new DeviceRxData();
            int rank = data.CreatePrescription();
            foreach (DeviceDisplaySettingGroup group in DeviceDefinition.DisplaySettingsGroups.Values)
            {
                foreach (DeviceDisplaySetting setting in group.DisplaySettings)
                {
                    if (string.Compare(setting.Id, MODEL_NUMBER, true) == 0)
                    {
                        data.ModelNumber = Convert.ToString(setting.CurrentValue);
                        continue;
                    }
                    // ModelNumber goes to the top-level field instead of the settings collection.
                    // Every other setting is added, including null values.
                    KeyValuePair<string, DeviceRxSetting> settingToAdd = new KeyValuePair<string, DeviceRxSetting>(setting.Id, new DeviceRxSetting(setting.Id, setting.ValueType, setting.CurrentValue));
                    ((ICollection<KeyValuePair<string, DeviceRxSetting>>)data.DeviceRxSettings[rank]).Add(settingToAdd);
                }
            }
            return data;
        }

        /// <summary>
        /// This method will run a set of rules that use the passed in setting (propName.PropValue) as the IF condition for the rules (rules based on name and setting value) .
        /// </summary>
        /// <param name="FullSettingPropName">The fully qualified setting name i.e. RampTime.Min.</param>
        public void ProcessSettingChanged(string FullSettingPropName)
        {
            if (_presentationRules == null)
                return;

            // Rules are keyed by Description, not Name: a rule's Description holds the setting
            // property it reacts to, matched case-insensitively after trimming the input. When
            // nothing matches, an empty RuleSet executes and nothing happens.
            var rulesQuery = from r in _presentationRules.Rules
                             where string.Compare(r.Description, FullSettingPropName.Trim(), true) == 0
                             select r;

            RuleSet rules = new RuleSet();
            foreach (Rule ruleToRun in rulesQuery)
            {
                rules.Rules.Add(ruleToRun);
            }

            // Validation is against this type, so rule expressions may call any public member
            // here, such as SetDecimalValue, RunRule or GetFirmwareFromSerialNumber.
            RuleValidation validation = new RuleValidation(typeof(DeviceDefinitionBO), null);
            RuleExecution execution = new RuleExecution(validation, this);
            try
            {
                rules.Execute(execution);
            }
            catch (RuleSetValidationException e)
            {
                Log.LogError("Errors executing setting changed rules.", e, MethodBase.GetCurrentMethod().DeclaringType);

                foreach (ValidationError error in validation.Errors)
                {
                    string msg = "Rule Validation Error when processing setting changed: {0}, Error Number: {1}, Error Text: {2}, Failed Property: {3}";
                    msg = string.Format(msg, FullSettingPropName, error.ErrorNumber, error.ErrorText, error.PropertyName);
                    Log.LogError(msg, MethodBase.GetCurrentMethod().DeclaringType);
                }
                // The exception is rethrown after logging, so a bad rule aborts the setting
                // change. RunRule below only logs instead.
                throw;
            }
        }

        public void ProcessSecurity(AccessLevelTypes patientAccessLevel)
        {
            // The cast throws if the thread principal is not an EncorePrincipal.
            EncorePrincipal currentUser = (EncorePrincipal)System.Threading.Thread.CurrentPrincipal;
            // Physicians or clinicians on a Patient-level record, and homecare-provider offices on
            // a HomecareProvider-level record, cannot edit the mask reminder and modem or ID
            // fields. Nothing here re-enables these fields for anyone else.
            if ((patientAccessLevel == AccessLevelTypes.Patient && (currentUser.IsInRole(EncoreRoleType.Physician) || currentUser.IsInRole(EncoreRoleType.Clinician))) || //Therapist is locked down
                (patientAccessLevel == AccessLevelTypes.HomecareProvider && currentUser.EncoreIdentity.OfficeType == OfficeTypes.HomecareProvider)) //Home Care Branch is locked down except Home Care Intermediatory
            {
                foreach (var item in _deviceDefinition.DisplaySettingsGroups.Values)
                {
                    foreach (var itemdisplay in item.DisplaySettings)
                    {
                        switch (itemdisplay.Id)
                        {
                            case "MaskReminderPeriod":
                            case "MaskReminderText":
                            case "UseModem":
                            case "EncoreID":
                                itemdisplay.Enabled = false;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method will round down to the nearest ½ only with no minimum value.
        /// </summary>
        /// <param name="num">The value that will be rounded down to nearest ½.</param>
        /// <returns>Decimal.</returns>
        public decimal RoundDownNearestHalf(decimal num)
        {
            // For negative input, Math.Truncate moves toward zero, so -1.3 has integer part -1 and
            // half step -0.5. None of the branches match, and the value passes through unchanged
            // apart from the final truncation. For positives, 7.3 gives 7 and 7.8 gives 7.5.
            decimal integerPart = Math.Truncate(num);
            decimal halfStep = integerPart + new decimal(0.5);
            decimal val = num;
            if (num == halfStep)
                val = num;
            else if (num == integerPart)
                val = integerPart;
            else if (num > integerPart && num < halfStep)
                val = integerPart;
            else if (num > halfStep)
                val = halfStep;

            return Utilities.Utility.Truncate(val, 1);
        }

        /// <summary>
        /// Determines if a devices features a given DeviceFeature for a particlular patient
        /// </summary>
        /// <param name="deviceCode">deviceCode</param>
        /// <param name="deviceFeatureID">deviceFeatureID</param>
        /// <returns>IsFlagSet</returns>
        public bool GetPatientDeviceCapable(string deviceCode, string deviceFeatureID)
        {
            bool deviceFlagValue = false;
            try
            {
                //Use the factory to instantiate a DataAccess instance.
                ITherapyDeviceDataAccess dal = (ITherapyDeviceDataAccess)DIContext.GetObject("TherapyDeviceDataAccess");
                // Any data-access error is logged as a warning and reported as "not capable", as
                // is an unknown feature ID.
                IDictionary<string, bool> deviceFeatureTable =  dal.GetDeviceCapableFlagsForPatient(deviceCode, _patientID);
                if (deviceFeatureTable.ContainsKey(deviceFeatureID))
                {
                    deviceFlagValue = deviceFeatureTable[deviceFeatureID];
                }
                else
                {
                    Log.LogInfo(string.Format("Looking for a device feature {0} that doesn't exist.", deviceFeatureID));
                }
            }
            catch (System.Exception ex)
            {
                Log.LogWarn(string.Format("Error determining if the deivce {0}, for patient {1} is capable of feature {2}.",
                                            deviceCode,
                                            _patientID,
                                            deviceFeatureID),
                                            ex,
                                            typeof(DeviceDefinitionBO));
            }
            return deviceFlagValue;
        }

        /// <summary>
        /// This method will run a specific rule, while executing running a rule will not give any back information
        /// running a rule can give user feedback or override values.
        /// </summary>
        /// <param name="ruleID">The exact rule name of the rule to run, E.G. Migrate.PA350.AHI30.</param>
        public void RunRule(string ruleID)
        {
            if (_presentationRules == null)
                return;

            // This matches on the rule Name, trimmed and case-insensitive. Every rule sharing that
            // name runs.
            var rulesQuery = from r in _presentationRules.Rules
                             where string.Compare(r.Name.Trim(), ruleID.Trim(), true) == 0
                             select r;

            RuleSet rules = new RuleSet(); 
            foreach (Rule ruleToRun in rulesQuery)
            {
                rules.Rules.Add(ruleToRun);
            }

            RuleValidation validation = new RuleValidation(typeof(DeviceDefinitionBO), null);
            RuleExecution execution = new RuleExecution(validation, this);
            try
            {
                rules.Execute(execution);
            }
            catch (RuleSetValidationException e)
            {
                Log.LogError(string.Format("Errors executing Run Rule for rule ID {0}.", ruleID), e, MethodBase.GetCurrentMethod().DeclaringType);

                foreach (ValidationError error in validation.Errors)
                {
                    string msg = "Rule Validation Error when running rule ID : {0}, Error Number: {1}, Error Text: {2}, Failed Property: {3}";
                    msg = string.Format(msg, ruleID, error.ErrorNumber, error.ErrorText, error.PropertyName);
                    Log.LogError(msg, MethodBase.GetCurrentMethod().DeclaringType);
                }
            }
        }

        /// <summary>
        /// Parsers the firmware version string to Decimal type. Removes any non-numeric characters to obtain the version.
        /// </summary>
        /// <param name="firmware">The firmware version string.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId="System.Decimal.TryParse(System.String,System.Globalization.NumberStyles,System.IFormatProvider,System.Decimal@)")]
        private decimal ParserFirmwareToDecimal(string firmware)
        {
            decimal firmwareDecimal = 0;
            StringBuilder sbFirmware = new StringBuilder();

            // Only digits and '.' are kept. For example "v2.15b" becomes "2.15". A string that
            // still fails to parse, such as one with two dots, yields 0. A null firmware string
            // throws.
            foreach (char c in firmware)
            {
                if (Encore.Utilities.Utility.IsNumeric(c) || c == '.')
                {
                    sbFirmware.Append(c);
                }
            }
            CultureInfo bestFitCulture = new CultureInfo("en-US");
            decimal.TryParse(sbFirmware.ToString(), NumberStyles.AllowDecimalPoint, bestFitCulture.NumberFormat, out firmwareDecimal);
            return firmwareDecimal;
        }

        /// <summary>
        /// Gets the firmware from serial number.
        /// </summary>
        /// <returns></returns>
        public decimal GetFirmwareFromSerialNumber()
        {
            decimal firmware = 0;
            if (!string.IsNullOrEmpty(_deviceSerialNumber))
            {
                // Firmware is cached per serial number for the life of this object. A device with
                // no status row is not cached and is queried again on every call, returning 0.
                if (this._deviceSerialNumberFirmwareCache.ContainsKey(_deviceSerialNumber))
                {
                    firmware = this._deviceSerialNumberFirmwareCache[_deviceSerialNumber];
                }
                else
                {
                    ITherapyDeviceDataAccess dal = (ITherapyDeviceDataAccess)DIContext.GetObject("TherapyDeviceDataAccess");

                    DeviceStatusDataContainer oStatus = dal.GetDeviceStatusBySerialNumber(_deviceSerialNumber);

                    if (oStatus != null)
                    {
                        firmware = ParserFirmwareToDecimal(oStatus.DeviceFirmwareVersion);
                        this._deviceSerialNumberFirmwareCache.Add(_deviceSerialNumber, firmware);
                    }
                }
            }
            return firmware;
        }

        /// <summary>
        /// Gets device firmware that was used for a patients last download.
        /// </summary>
        /// <param name="deviceCode">The device code.</param>
        /// <returns></returns>
        public decimal GetPatientDownloadFirmware(string deviceCode)
        {
            // The first successful lookup is cached for this object regardless of deviceCode, so
            // later calls with a different code return the same value. A failure leaves the cache
            // empty and returns 0.
            if (this._patientDownloadDeviceFirmwareCache != null)
                return this._patientDownloadDeviceFirmwareCache.Value;

            decimal firmware = 0;
            try
            {
                ITherapyDeviceDataAccess dal = (ITherapyDeviceDataAccess)DIContext.GetObject("TherapyDeviceDataAccess");
                string strFirmware = dal.GetPatientDeviceFirmware(deviceCode, this._patientID);
                firmware = ParserFirmwareToDecimal(strFirmware);
                this._patientDownloadDeviceFirmwareCache = firmware;
            }
            catch (System.Exception ex)
            {
                Log.LogError("Error getting the device firmware.", ex, MethodBase.GetCurrentMethod().DeclaringType);
            }
            return firmware;
        }

        /// <summary>
        /// Determines if a devices SN is valid for a given device
        /// </summary>
        /// <returns>bool</returns>
        public bool GetIsSerialNumberValid()
        {
            ISerialNumberValidator validator = (ISerialNumberValidator)DIContext.GetObject("SerialNumberValidator", this._deviceDefinition.SerialNumberType);

            // The validator is picked by the definition's SerialNumberType.
            var results = validator.Validate(this._deviceSerialNumber);

            return results.IsValid;
        }

        public void SetSaveAble(bool saveable)
        {
            this._deviceDefinition.SaveAble = saveable;
        }

        /// <summary>
        /// This method checks if a setting value is null.
        /// This method is called from Therapy Device XML.
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min).</param>
        /// <returns>bool</returns>
        public bool IsValueNull(string FullSettingPropertyName)
        {
            bool bIsNull = false;

            // A name without a '.' throws here, uncaught. A missing setting reports "not null".
            string[] pieces = FullSettingPropertyName.Split('.');
            string settingName = pieces[0];
            string settingProp = pieces[1];

            DeviceDisplaySetting item = GetDeviceSetting(settingName);

            if (item != null)
            { 
                try
                {
                    object o = item.GetType().GetProperty(settingProp).GetValue(item, BindingFlags.Default, null, null, null);
                    bIsNull = (o == null);
                }
                catch (System.Exception ex)
                {
                    string msg = "Error determing if setting value {0} is null.";
                    msg = string.Format(msg, FullSettingPropertyName);
                    Log.LogDebug(msg, ex, MethodBase.GetCurrentMethod().DeclaringType);
                }
            }
            return bIsNull;
        }

        public bool IsValueNotNull(string FullSettingPropertyName)
        {
            return !IsValueNull(FullSettingPropertyName);
        }

        /// <summary>
        /// Gets the avalaible auto trial duration.
        /// </summary>
        /// <returns></returns>
        public int GetAvalaibleAutoTrialDuration()
        {
            // The default applies when there is no serial number or no recorded trial days.
            // Remaining days are 30 minus the days used, but never under 3 while any days remain.
            // For example, 28 used gives 3, and 30 or more used gives 0.
            int autoTrialDuration = 30; //For a new device, we return the trial duration value suggested by the manufacturer.
            if (!string.IsNullOrEmpty(_deviceSerialNumber))
            {
                //Use the factory to instantiate a DataAccess instance.
                ITherapyDeviceDataAccess dal = (ITherapyDeviceDataAccess)DIContext.GetObject("TherapyDeviceDataAccess");

                DeviceStatusDataContainer oStatus = dal.GetDeviceStatusBySerialNumber(_deviceSerialNumber);

                if ((oStatus != null) && (oStatus.TotalAutoIQTrialDays.HasValue))
                {
                    //We return the number of day remaining avalaible for the trial period.
                    if (oStatus.TotalAutoIQTrialDays >= autoTrialDuration && oStatus.TotalAutoIQTrialDays.HasValue)
                    {
                        //The device is not avalaible for the trial period. The maximum trial period has been reached.
                        autoTrialDuration = 0;
                    }
                    else
                    {
                        //We return the number of day remaining avalaible for the trial period.
                        //The manufacturer recommends a minimum of 3 days of trial.
                        autoTrialDuration = Math.Max(autoTrialDuration - oStatus.TotalAutoIQTrialDays.Value, 3);
                    }
                }
            }
            return autoTrialDuration;
        }

        /// <summary>
        /// Gets the avalaible auto trial duration for Nirvana.
        /// </summary>
        /// <returns></returns>
        public int GetAvalaibleAutoTrialDurationForNirvana(int maxAutoTrialDuration)
        {
            if (!string.IsNullOrEmpty(_deviceSerialNumber))
            {
                //Use the factory to instantiate a DataAccess instance.
                ITherapyDeviceDataAccess dal = (ITherapyDeviceDataAccess)DIContext.GetObject("TherapyDeviceDataAccess");

                DeviceStatusDataContainer oStatus = dal.GetDeviceStatusBySerialNumber(_deviceSerialNumber);

                // This is like GetAvalaibleAutoTrialDuration but with a caller-supplied maximum
                // and no 3-day floor. Example: max 30 with 25 used gives 5.
                if ((oStatus == null) || (!oStatus.TotalAutoIQTrialDays.HasValue))
                {
                    return maxAutoTrialDuration;
                }
                else if ((oStatus.TotalAutoIQTrialDays >= maxAutoTrialDuration && oStatus.TotalAutoIQTrialDays.HasValue))
                {
                    //The device is not avalaible for the trial period. The maximum trial period has been reached.
                    return 0;
                }
                else
                {
                    //We return the number of day remaining avalaible for the trial period.
                    return maxAutoTrialDuration - oStatus.TotalAutoIQTrialDays.Value;
                }
            }
            
            return maxAutoTrialDuration;
        }

        /// <summary>
        /// Sets the serial number.
        /// </summary>
        /// <param name="serialNumberRequired">if set to <c>true</c> [serial number required].</param>
        public void SetSerialNumber(bool serialNumberRequired)
        {
            EncoreIdentity encoreIdentity = Thread.CurrentPrincipal?.Identity as EncoreIdentity;
            if (encoreIdentity != null)
            {
                AppConfigFacade appConfigFacade = AppConfigFacade.Factory();

                List<EntitySettingDefinition.SettingDefinition> settingCollection =
                    new List<EntitySettingDefinition.SettingDefinition>() { EntitySettingDefinitions.PCMDeviceSNRequired };

                EntitySettings entitySettings = appConfigFacade.GetEntitySettingsInEffectForCompany(
                    settingCollection, encoreIdentity.CompanyId);

                // Only a company-level setting counts. When it is true, a serial number is always
                // required. Otherwise, or when there is no identity or no such setting, the
                // caller's flag is used.
                EntitySetting pcmDeviceSNRequired = entitySettings.FirstOrDefault(
                    s => s.Definition == EntitySettingDefinitions.PCMDeviceSNRequired && s.Level == EntityHierarchyLevel.CompanyEntity);

                if (pcmDeviceSNRequired != null)
                {
                    if (pcmDeviceSNRequired.GetValue<bool>())
                    {
                        this._deviceDefinition.SerialNumberRequired = true;
                    }
                    else
                    {
                        this._deviceDefinition.SerialNumberRequired = serialNumberRequired;
                    }
                }
                else
                {
                    this._deviceDefinition.SerialNumberRequired = serialNumberRequired;
                }
            }
            else
            {
                this._deviceDefinition.SerialNumberRequired = serialNumberRequired;
            }
        }

        /// <summary>
        /// This method will handle changing rules where by setting max pressure to a value, in relation to epap, will cause a change in the current pressure support value
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified setting name i.e. RampTime.Min.</param>
        public void ProcessASVwithAutoEPAPSettingChange(string FullSettingPropertyName)
        {
            CultureInfo culture = new CultureInfo("en-US");

            //Obtain all fixed display settings from device definition
            DeviceDisplaySetting maxPressureSetting = GetDeviceSetting("MaxPressure");
            DeviceDisplaySetting minEpapSetting = GetDeviceSetting("MinEPAP");
            DeviceDisplaySetting maxEpapSetting = GetDeviceSetting("MaxEPAP");
            DeviceDisplaySetting minPressureSupportSetting = GetDeviceSetting("MinPressureSupport");
            DeviceDisplaySetting maxPressureSupportSetting = GetDeviceSetting("MaxPressureSupport");
            bool rampStartPressureExists = SettingExists("RampStartPressure");
            DeviceDisplaySetting rampStartPressureSetting = null;

            //Get setting current values.
            decimal maxPressureValue = Convert.ToDecimal(maxPressureSetting.CurrentValue, culture.NumberFormat);
            decimal minEpapValue = Convert.ToDecimal(minEpapSetting.CurrentValue, culture.NumberFormat);
            decimal maxEpapValue = Convert.ToDecimal(maxEpapSetting.CurrentValue, culture.NumberFormat);
            decimal minPressureSupportValue = Convert.ToDecimal(minPressureSupportSetting.CurrentValue, culture.NumberFormat);
            decimal maxPressureSupportValue = Convert.ToDecimal(maxPressureSupportSetting.CurrentValue, culture.NumberFormat);
            decimal rampStartPressureValue = 0.0m;
            if (rampStartPressureExists)
            {
                rampStartPressureSetting = GetDeviceSetting("RampStartPressure");
                rampStartPressureValue = Convert.ToDecimal(rampStartPressureSetting.CurrentValue, culture.NumberFormat);
            }

            // Each branch below reacts only to the setting named in FullSettingPropertyName. All
            // the values were read once above, so a SetDecimalValue call inside a branch does not
            // refresh the local copies used by the later checks in that branch.
            if (FullSettingPropertyName == maxPressureSetting.Id + ".CurrentValue")
            {
                // This keeps MaxPressure >= MinEPAP + MaxPressureSupport. Example: MaxPressure 20,
                // MinEPAP 8, MaxPS 15 gives EPAP 5, clamped to MinEPAP's Min and Max. If that
                // floor raises EPAP to 6, PS becomes 20 - 6 = 14.
                if (maxPressureValue < (minEpapValue + maxPressureSupportValue))
                {
                    decimal epapValue = maxPressureValue - maxPressureSupportValue;

                    if (epapValue > Convert.ToDecimal(minEpapSetting.Max, culture.NumberFormat))
                    {
                        epapValue = Convert.ToDecimal(minEpapSetting.Max, culture.NumberFormat);
                    }

                    decimal newMaxPressureSupport = maxPressureSupportValue;
                    if (epapValue < Convert.ToDecimal(minEpapSetting.Min, culture.NumberFormat))
                    {
                        epapValue = Convert.ToDecimal(minEpapSetting.Min, culture.NumberFormat);
                        newMaxPressureSupport = maxPressureValue - epapValue;
                    }

                    SetDecimalValue(minEpapSetting.Id + ".CurrentValue", epapValue);
                    SetDecimalValue(maxPressureSupportSetting.Id + ".CurrentValue", newMaxPressureSupport);
                }

                // This keeps MaxPressure >= MaxEPAP + MinPressureSupport. Example: MaxPressure 20,
                // MaxEPAP 18, MinPS 4 gives MaxEPAP 16, clamped to MaxEPAP's own range. When the
                // floor is hit, MinPS becomes MaxPressure minus that floor.
                if (maxPressureValue < (maxEpapValue + minPressureSupportValue))
                {
                    decimal newMaxEpap = maxPressureValue - minPressureSupportValue;

                    if (newMaxEpap > Convert.ToDecimal(maxEpapSetting.Max, culture.NumberFormat))
                    {
                        newMaxEpap = Convert.ToDecimal(maxEpapSetting.Max, culture.NumberFormat);
                    }

                    decimal newMinPressureSupport = minPressureSupportValue;
                    if (newMaxEpap < Convert.ToDecimal(maxEpapSetting.Min, culture.NumberFormat))
                    {
                        newMaxEpap = Convert.ToDecimal(maxEpapSetting.Min, culture.NumberFormat);
                        newMinPressureSupport = maxPressureValue - newMaxEpap;
                    }

                    SetDecimalValue(maxEpapSetting.Id + ".CurrentValue", newMaxEpap);
                    SetDecimalValue(minPressureSupportSetting.Id + ".CurrentValue", newMinPressureSupport);
                }
            }

            if (FullSettingPropertyName == minEpapSetting.Id + ".CurrentValue")
            {
                // Pressure support is capped by the gap between MaxPressure and the new MinEPAP.
                // Example: 20 - 8 = 12, clamped to MaxPressureSupport's Min and Max. MaxPS is
                // lowered only if it exceeds this cap, and it is never raised here.
                decimal newMaxPressureSupport = maxPressureValue - minEpapValue;

                if (newMaxPressureSupport > Convert.ToDecimal(maxPressureSupportSetting.Max, culture.NumberFormat))
                {
                    newMaxPressureSupport = Convert.ToDecimal(maxPressureSupportSetting.Max, culture.NumberFormat);
                }

                if (newMaxPressureSupport < Convert.ToDecimal(maxPressureSupportSetting.Min, culture.NumberFormat))
                {
                    newMaxPressureSupport = Convert.ToDecimal(maxPressureSupportSetting.Min, culture.NumberFormat);
                }

                if (maxPressureSupportValue > newMaxPressureSupport)
                {
                    SetDecimalValue(maxPressureSupportSetting.Id + ".CurrentValue", newMaxPressureSupport);
                }

                // This keeps MinEPAP <= MaxEPAP and, when a ramp exists, RampStartPressure <=
                // MinEPAP.
                if (minEpapValue > maxEpapValue)
                {
                    SetDecimalValue(maxEpapSetting.Id + ".CurrentValue", minEpapValue);
                }

                if (rampStartPressureExists && (minEpapValue < rampStartPressureValue))
                {
                    SetDecimalValue(rampStartPressureSetting.Id + ".CurrentValue", minEpapValue);
                }
            }

            if (FullSettingPropertyName == maxEpapSetting.Id + ".CurrentValue")
            {
                if (maxEpapValue < minEpapValue)
                {
                    SetDecimalValue(minEpapSetting.Id + ".CurrentValue", maxEpapValue);
                }

                // This is the room left for MinPressureSupport above MaxEPAP. If it falls below
                // MinPS's own minimum, the minimum is used and MaxPressure is raised to MaxEPAP +
                // that minimum. Example: MaxEPAP 19, MaxPressure 20, Min 3 gives MaxPressure 22.
                decimal newMinPressureSupport = maxPressureValue - maxEpapValue;

                if (newMinPressureSupport < Convert.ToDecimal(minPressureSupportSetting.Min, culture.NumberFormat))
                {
                    newMinPressureSupport = Convert.ToDecimal(minPressureSupportSetting.Min, culture.NumberFormat);
                    decimal newMaxPressure = maxEpapValue + newMinPressureSupport;

                    SetDecimalValue(minPressureSupportSetting.Id + ".CurrentValue", newMinPressureSupport);
                    SetDecimalValue(maxPressureSetting.Id + ".CurrentValue", newMaxPressure);
                }
                else if (minPressureSupportValue > newMinPressureSupport)
                {
                    SetDecimalValue(minPressureSupportSetting.Id + ".CurrentValue", newMinPressureSupport);
                }
            }

            if (FullSettingPropertyName == maxPressureSupportSetting.Id + ".CurrentValue")
            {
                // A raised MaxPS pushes MaxPressure up to MinEPAP + MaxPS. When that exceeds
                // MaxPressure's Max, MaxPressure is pinned to Max and MinEPAP is lowered to Max -
                // MaxPS. Example: Max 25, MinEPAP 12, PS 15 gives MinEPAP 10.
                if (maxPressureValue < (minEpapValue + maxPressureSupportValue))
                {
                    decimal newMaxPressure = minEpapValue + maxPressureSupportValue;

                    if (newMaxPressure > Convert.ToDecimal(maxPressureSetting.Max, culture.NumberFormat))
                    {
                        newMaxPressure = Convert.ToDecimal(maxPressureSetting.Max, culture.NumberFormat);

                        decimal newMinEpap = newMaxPressure - maxPressureSupportValue;

                        SetDecimalValue(maxPressureSetting.Id + ".CurrentValue", newMaxPressure);
                        SetDecimalValue(minEpapSetting.Id + ".CurrentValue", newMinEpap);
                    }
                    else
                    {
                        SetDecimalValue(maxPressureSetting.Id + ".CurrentValue", newMaxPressure);
                    }
                }

                // This keeps MinPressureSupport <= MaxPressureSupport.
                if (maxPressureSupportValue < minPressureSupportValue)
                {
                    SetDecimalValue(minPressureSupportSetting.Id + ".CurrentValue", maxPressureSupportValue);
                }
            }

            if (FullSettingPropertyName == minPressureSupportSetting.Id + ".CurrentValue")
            {
                if (minPressureSupportValue > maxPressureSupportValue)
                {
                    SetDecimalValue(maxPressureSupportSetting.Id + ".CurrentValue", minPressureSupportValue);
                }

                if (maxPressureValue < (maxEpapValue + minPressureSupportValue))
                {
                    // This is the MinPS counterpart to the MaxPS branch: MaxPressure must cover
                    // MaxEPAP + MinPS. If it is capped at its Max, MaxEPAP absorbs the difference.
                    decimal newMaxPressure = maxEpapValue + minPressureSupportValue;
                    if (newMaxPressure > Convert.ToDecimal(maxPressureSetting.Max, culture.NumberFormat))
                    {
                        newMaxPressure = Convert.ToDecimal(maxPressureSetting.Max, culture.NumberFormat);
                        decimal newMaxEpap = newMaxPressure - minPressureSupportValue;
                        SetDecimalValue(maxPressureSetting.Id + ".CurrentValue", newMaxPressure);
                        SetDecimalValue(maxEpapSetting.Id + ".CurrentValue", newMaxEpap);
                    }
                    else
                    {
                        SetDecimalValue(maxPressureSetting.Id + ".CurrentValue", newMaxPressure);
                    }
                }
            }

            if (rampStartPressureExists && (FullSettingPropertyName == rampStartPressureSetting.Id + ".CurrentValue"))
            {
                // The ramp start is treated like an EPAP floor. MaxPressure must cover ramp +
                // MaxPS. If MaxPressure is capped, MaxPS becomes cap - ramp, floored at MaxPS's
                // own Min.
                if (maxPressureValue < (rampStartPressureValue + maxPressureSupportValue))
                {
                    decimal newMaxPressure = rampStartPressureValue + maxPressureSupportValue;

                    if (newMaxPressure > Convert.ToDecimal(maxPressureSetting.Max, culture.NumberFormat))
                    {
                        newMaxPressure = Convert.ToDecimal(maxPressureSetting.Max, culture.NumberFormat);
                        decimal newMaxPressureSupport = newMaxPressure - rampStartPressureValue;

                        if (newMaxPressureSupport < Convert.ToDecimal(maxPressureSupportSetting.Min, culture.NumberFormat))
                        {
                            newMaxPressureSupport = Convert.ToDecimal(maxPressureSupportSetting.Min, culture.NumberFormat);
                        }

                        SetDecimalValue(maxPressureSupportSetting.Id + ".CurrentValue", newMaxPressureSupport);
                        SetDecimalValue(maxPressureSetting.Id + ".CurrentValue", newMaxPressure);
                    }
                    else
                    {
                        SetDecimalValue(maxPressureSetting.Id + ".CurrentValue", newMaxPressure);
                    }
                }

                // This keeps MinEPAP >= RampStartPressure by raising MinEPAP.
                if (rampStartPressureValue > minEpapValue)
                {
                    SetDecimalValue(minEpapSetting.Id + ".CurrentValue", rampStartPressureValue);
                }
            }
        }

        /// <summary>
        /// Gets the length of the string.
        /// </summary>
        /// <param name="FullSettingPropertyName">Name of the full setting property.</param>
        /// <returns></returns>
        public int GetStringLength(string FullSettingPropertyName)
        {
            string strValue = GetStringValue(FullSettingPropertyName);
            if (strValue != null)
            {
                // The length is measured after trimming. A missing setting or error counts as 0.
                return strValue.Trim().Length;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns whether the list of strings contains the specified string.
        /// </summary>
        /// <param name="value">The string to search for.</param>
        /// <param name="valuesList">The list of strings that may or may not contain the "value" string.</param>
        /// <returns>bool</returns>
        public bool Contains(string value, params string[] valuesList)
        {
            return valuesList.Contains(value);
        }

        /// <summary>
        /// Modulus as generic value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="increment"></param>
        /// <returns>double</returns>
        public double ModDecimal(object value, object increment)
        {
            decimal decimalValue = Convert.ToDecimal(value);
            
            decimal decimalIncrement = Convert.ToDecimal(increment);

            // The remainder is taken in decimal, so steps such as 0.1 divide exactly. A zero increment gives NaN.
            return decimalIncrement == 0 ? double.NaN : (double)(decimalValue % decimalIncrement);
        }
        
        /// <summary>
        /// Modulus as Integer value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="increment"></param>
        /// <returns>double</returns>
        public double ModInt(object value, object increment)
        {
            // Both operands are converted to Int32 first, rounding to the nearest even integer,
            // then divided as doubles. An increment of 0 gives NaN rather than an exception.
            double intValue = Convert.ToInt32(value);
            double intIncrement = Convert.ToInt32(increment);

            return intValue % intIncrement;
        }

        /// <summary>
        /// This method gets a value of type string from the device definition settings.  It assumes that the correct setting value type is assigned.
        /// It will return String.Empty if there is no setting to get.  If there is an error getting the value then the error will be logged and
        /// String.Empty will be returned.
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min).</param>
        /// <returns>string</returns>
        public string GetStringValue(string FullSettingPropertyName)
        {
            string s;

            // The serial number comes from the constructor rather than from a display setting. The
            // result is never null: null becomes an empty string, and other values are trimmed.
            if (string.Compare(FullSettingPropertyName, "SerialNumber.CurrentValue", true) == 0)
            {
                s = this._deviceSerialNumber;
            }
            else
            {
                s = GetValue<string>(FullSettingPropertyName);
            }

            if (s == null)
            {
                s = string.Empty;
            }
            else
            {
                s = s.Trim();
            }

            return s;
        }

        /// <summary>
        /// This method gets a value of type decimal from the device definition settings.  It assumes that the correct setting value type is assigned.
        /// It will return 0 if there is no setting to get.  If there is an error getting the value then the error will be logged and 0
        /// will be returned.
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min).</param>
        /// <returns>decimal</returns>
        public decimal GetDecimalValue(string FullSettingPropertyName)
        {
            return GetValue<decimal>(FullSettingPropertyName);
        }


        /// <summary>
        /// This method gets a value of type integer from the device definition settings.
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min).</param>
        /// <returns>int</returns>
        public int GetIntegerValue(string FullSettingPropertyName)
        {
            return GetValue<int>(FullSettingPropertyName);
        }

        public int GetCountOfRxSettingValues(string fullSettingPropertyName)
        {
            // An empty string throws ArgumentNullException rather than ArgumentException.
            if (string.IsNullOrEmpty(fullSettingPropertyName))
                throw new ArgumentNullException("fullSettingPropertyName", "Argument 'fullSettingPropertyName' cannot be an empty string.");

            return GetCount(fullSettingPropertyName);
        }

        /// <summary>
        /// This method gets a value of type boolean from the device definition settings.  It assumes that the correct setting value type is assigned.
        /// It will return False if there is no setting to get.  If there is an error getting the value then the error will be logged and 
        /// False will be returned.
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min).</param>
        /// <returns>bool</returns>
        public bool GetBooleanValue(string FullSettingPropertyName)
        {
            return GetValue<bool>(FullSettingPropertyName);
        }
        
        /// <summary>
        /// This method will set a value of type decimal on a device definition setting.  It assumes that the correct setting value type is assigned.
        /// If there is an error setting the value then it will be logged.
        /// After the setting value has been set, ProcessSettingChanged will be called.
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min) to set.</param>
        /// <param name="value">The value to set.</param>
        public void SetDecimalValue(string FullSettingPropertyName, decimal value)
        {
            SetValue<decimal>(FullSettingPropertyName, value);
            // A set value re-runs the rules whose Description matches the full property name.
            // Those rules may call further setters, so one change can cascade through linked
            // settings. A rule that sets the property it reacts to will recurse.
            ProcessSettingChanged(FullSettingPropertyName);
        }

        /// <summary>
        /// This method will set a value of type boolean on a device definition setting.  It assumes that the correct setting value type is assigned.
        /// If there is an error setting the value then it will be logged.
        /// After the setting value has been set, ProcessSettingChanged will be called.
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min) to set.</param>
        /// <param name="value">The value to set.</param>
        public void SetBooleanValue(string FullSettingPropertyName, bool value)
        {
            SetValue<bool>(FullSettingPropertyName, value);
            ProcessSettingChanged(FullSettingPropertyName);
        }

        /// <summary>
        /// This method will set a value of type integer on a device definition setting.  It assumes that the correct setting value type is assigned.
        /// If there is an error setting the value then it will be logged.
        /// After the setting value has been set, ProcessSettingChanged will be called.
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min) to set.</param>
        /// <param name="value">The value to set.</param>
        public void SetIntegerValue(string FullSettingPropertyName, int value)
        {
            SetValue<int>(FullSettingPropertyName, value);
            ProcessSettingChanged(FullSettingPropertyName);
        }

        /// <summary>
        /// This method will set a value of type string on a device definition setting.  It assumes that the correct setting value type is assigned.
        /// If there is an error setting the value then it will be logged.
        /// After the setting value has been set, ProcessSettingChanged will be called.
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min) to set.</param>
        /// <param name="value">The value to set.</param>
        public void SetStringValue(string FullSettingPropertyName, string value)
        {
            SetValue<string>(FullSettingPropertyName, value);
            ProcessSettingChanged(FullSettingPropertyName);
        }

        /// <summary>
        /// This method will set multiple values on a given RxSetting
        /// </summary>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. LightExposure.Values) to set.</param>
        /// <param name="values">The value to set.</param>
        public void SetStringValues(string FullSettingPropertyName, List<KeyValuePair<string, object>> values)
        {
            SetListValues<string>(FullSettingPropertyName, values);
            ProcessSettingChanged(FullSettingPropertyName);
        }
        public void SetStringValues(string FullSettingPropertyName, string values)
        {
            DeviceDisplaySetting setting = GetDeviceSetting(FullSettingPropertyName.Substring(0,FullSettingPropertyName.IndexOf(".")));
            List<KeyValuePair<string, object>> order = new List<KeyValuePair<string,object>>();
            int index = 0;
            int end = 0;
            string token = string.Empty;
            // This expects the shape "(key,value),(key,value)": the pair separator is assumed to
            // be one character, skipped by end + 2. Value types other than Int32, Decimal and String leave
            // parsedValue null. Decimal values take a '.' decimal point, as the definitions write them, in any culture.
            index = values.IndexOf("(");
            while (index > -1)
            {
                end = values.IndexOf(")");
                token = values.Substring(index +1 , end - index - 1);

                string[] portions = token.Split(new char[] {','});
                object parsedValue = null;
                switch (setting.ValueType.ToString())
                {
                    case "System.Int32":
                        parsedValue = Int32.Parse(portions[1]);
                        break;
                    case "System.Decimal":
                        parsedValue = Decimal.Parse(portions[1], new CultureInfo("en-US").NumberFormat);
                        break;
                    case "System.String":
                        parsedValue = portions[1];
                        break;
                }
                KeyValuePair<string, object> kvp = new KeyValuePair<string, object>(portions[0], parsedValue);
                if (values.Length > end + 2)
                {
                    values = values.Substring(end + 2);
                    index = values.IndexOf("(");
                }
                else
                {
                    values = string.Empty;
                    index = -1;
                }
                order.Add(kvp);
            }
            this.SetStringValues(FullSettingPropertyName, order);
        }

        public void AddValidationError(string error)
        {
        }

        /// <summary>
        /// This method will truncate a value with the specified precision.
        /// </summary>
        /// <param name="number">Value to be truncate.</param>
        /// <param name="digits">Specified precision of number after decimal.</param>
        /// <returns></returns>
        public decimal Truncate(decimal number, int digits)
        {
            return Encore.Utilities.Utility.Truncate(number, digits);
        }

        #region Private Methods


        /// <summary>
        /// This method is used to get any setting value of type T from the device definition settings.  Since each setting has its own
        /// private member variable for setting the private value cannot be gotten without Reflection.  This method will find the setting
        /// by SettingID and then get the specified property (e.g. Max, Min, Current value).
        /// It will return the default value of T if there is no setting to get.  If there is an error getting the value then the error will be logged and 
        /// the default value of T will be returned.
        /// </summary>
        /// <typeparam name="T">The generic type of the property that is being accessed.  If T is not a primitive type and there is no conversion
        /// available from the property in the DeviceDisplaySetting then an invalid cast exception will be thrown (which is okay because it should never happen).</typeparam>
        /// <param name="fullSettingPropertyName">The fully qualified property (i.e. RampTime.Min).</param>
        /// <returns>T</returns>
        private T GetValue<T>(string fullSettingPropertyName)
        {
            T value = default(T);

            // A name with no '.' throws IndexOutOfRangeException here, before the try block.
            string[] pieces = fullSettingPropertyName.Split('.');
            string settingName = pieces[0];
            string settingProp = pieces[1];

            DeviceDisplaySetting item =  GetDeviceSetting(settingName);

            if (item != null)
            {
                try
                {
                    // The property is found by name through reflection. An unknown property name
                    // or a missing ".part" is logged at debug level, and default(T) is returned,
                    // so callers cannot tell "missing" from a real 0, false or null.
                    object o = item.GetType().GetProperty(settingProp).GetValue(item, BindingFlags.Default, null, null, null);
                    if (o != null)
                    {
                        // A KeyValuePair<string,object> is unwrapped to its Value. When T is
                        // decimal or int, other values go through Convert. For any other T, a
                        // TypeDescriptor converter is used.
                        if (o.GetType() == typeof(T))
                        {
                            if (o.GetType() == typeof(KeyValuePair<string,object>))
                            {
                                value = (T)((KeyValuePair<string,object>)o).Value;
                            }
                            else
                            {
                                value = (T)o;
                            }
                        }
                        else if (typeof(T) == typeof(decimal))
                        {
                            if (o.GetType() == typeof(KeyValuePair<string, object>))
                            {
                                value = (T)((KeyValuePair<string, object>)o).Value;
                            }
                            else
                            {
                                value = (T)(object)Convert.ToDecimal(o);
                            }
                        }
                        else if (typeof(T) == typeof(int))
                        {
                            if (o.GetType() == typeof(KeyValuePair<string, object>))
                            {
                                value = (T)((KeyValuePair<string, object>)o).Value;
                            }
                            else
                            {
                                value = (T)(object)Convert.ToInt32(o);
                            }
                        }
                        else
                        {
                            value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertTo(o, typeof(T));
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Log.LogDebug(string.Format("Error getting setting value for setting {0}, property {1}", settingName, settingProp),
                                                              ex, MethodBase.GetCurrentMethod().DeclaringType);
                }
            }
            
            return value; 
        }

        /// <summary>
        /// This method is used to set any setting value of type T in the device definition settings.  Since each setting has its own
        /// private member variable for setting the private value cannot be set without Reflection.  This method will find the setting
        /// by SettingID and then set the specified property (e.g. Max, Min, Current value) to the specificed value.
        /// If there is an error getting the value then the error will be logged.
        /// </summary>
        /// <typeparam name="T">The generic type of the property that is being accessed. </typeparam>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min).</param>
        private void SetValue<T>(string FullSettingPropertyName, T value)
        {
            string[] pieces = FullSettingPropertyName.Split('.');
            string settingName = pieces[0];
            string settingProp = pieces[1];

            DeviceDisplaySetting item = GetDeviceSetting(settingName);
            if (item != null)
            {
                try
                {
                    if (typeof(T) == typeof(decimal))
                    {
                        // Every decimal written through here is rounded to one decimal place, half
                        // away from zero, before it is stored. For example 7.25 becomes 7.3 and
                        // -7.25 becomes -7.3. Rules that compare values must therefore expect
                        // one-decimal precision.
                        value = (T)(object)decimal.Round(Convert.ToDecimal(value), 1, MidpointRounding.AwayFromZero);
                    }
                    item.GetType().GetProperty(settingProp).SetValue(item, value, BindingFlags.Default, null, null, null);
                    item.Changed = true;
                }
                catch (System.Exception ex)
                {
                    Log.LogDebug(string.Format("Error setting value for setting {0}, property {1}", settingName, settingProp),
                                                              ex, MethodBase.GetCurrentMethod().DeclaringType);
                }
                // This runs even when the reflection set threw, so the setting is written back
                // whether or not the new value was applied. Because it writes back the same
                // instance it just looked up, the list entry does not change.
                UpdateDeviceSetting(item);
            }
        }

        /// <summary>
        /// This method will set the values for a given RxSetting based on a List<KeyValuePair<string,object>>
        /// </summary>
        /// <typeparam name="T">The generic type of the property that is being accessed. </typeparam>
        /// <param name="FullSettingPropertyName">The fully qualified property (i.e. RampTime.Min).</param>
        /// <param name="values">The collection of KeyValuePairs to seti in the setting.</param>
        private void SetListValues<T>(string FullSettingPropertyName, List<KeyValuePair<string, object>> values)
        {
            string[] pieces = FullSettingPropertyName.Split('.');
            string settingName = pieces[0];
            string settingProp = pieces[1];

            // Only a ".Values" property is handled. Any other property name is ignored silently
            // without raising Changed.
            if (settingProp != "Values")
                return;

            DeviceDisplaySetting item = GetDeviceSetting(settingName);
            if (item != null)
            {
                try
                {
                    // The existing values are cleared first, so a failure partway through leaves
                    // only the pairs added before the error.
                    item.ClearValues();
                    foreach (KeyValuePair<string, object> value in values)
                    {
                        item.AddValue(value);
                    }
                    item.Changed = true;
                }
                catch (System.Exception ex)
                {
                    Log.LogDebug(string.Format("Error setting list value for setting {0}, property {1}", settingName, settingProp),
                                                              ex, MethodBase.GetCurrentMethod().DeclaringType);
                }
                UpdateDeviceSetting(item);
            }
        }


        /// <summary>
        /// This method will determine if a setting exists.
        /// </summary>
        /// <param name="SettingName">The setting name to check if it exists.</param>
        /// <returns>bool</returns>
        public bool SettingExists(string SettingName)
        {
            bool exists = false;

            // Only the part before the first '.' is used, so "RampTime" and "RampTime.Min" check
            // the same setting.
            string[] pieces = SettingName.Split('.');
            string settingID = pieces[0];

            DeviceDisplaySetting item = GetDeviceSetting(settingID);
            if (item != null)
            {
                exists = true;
            }

            return exists;
        }

        public void RunPresentationRules(bool runRulesThatModifiyValues)
        {
            RuleValidation validation = new RuleValidation(typeof(DeviceDefinitionBO), null);
            RuleExecution execution = new RuleExecution(validation, this);
            // This throws NullReferenceException when the definition has no presentation rules,
            // unlike ProcessSettingChanged and RunRule, which return early.
            foreach (Rule rule in _presentationRules.Rules)
            {
                rule.Active = true;
                // When values must not change, rules other than "Migrate" ones stay active only if
                // every Then and Else action text mentions .Enabled, .Visible or .RunRule. One
                // other action deactivates the whole rule. The Active flags stay changed on the
                // shared RuleSet after this call.
                if (!runRulesThatModifiyValues && !rule.Name.StartsWith("Migrate", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (RuleAction actionThen in rule.ThenActions)
                    {
                        if (!actionThen.ToString().Contains(".Enabled") &&
                               !actionThen.ToString().Contains(".Visible") &&
                                  !actionThen.ToString().Contains(".RunRule"))
                        {
                            rule.Active = false;  //Skip rules that only affect other property settings
                        }
                    }
                    foreach (RuleAction actionElse in rule.ElseActions)
                    {
                        if (!actionElse.ToString().Contains(".Enabled") &&
                               !actionElse.ToString().Contains(".Visible") &&
                                  !actionElse.ToString().Contains(".RunRule"))
                        {
                            rule.Active = false; //Skip rules that only affect other property settings
                        }
                    }
                }
            }

            try
            {
                _presentationRules.Execute(execution);
            }
            catch (RuleSetValidationException e)
            {
                foreach (ValidationError error in validation.Errors)
                {
                    string msg = "Rule validation error when running all presentation rules. Error Number: {0}, Error Text: {1}, Failed Property: {2}";
                    msg = string.Format(msg, error.ErrorNumber, error.ErrorText, error.PropertyName);
                    Log.LogError(msg, MethodBase.GetCurrentMethod().DeclaringType);
                }
                Log.LogError(e.Message, e, MethodBase.GetCurrentMethod().DeclaringType);
                throw;
            }
        }

        /// <summary>
        /// Returns the requested Device Setting.
        /// </summary>
        /// <param name="settingID">The Device Setting ID.</param>
        /// <returns>Device Setting.</returns>
        private DeviceDisplaySetting GetDeviceSetting(string settingID)
        {
            DeviceDisplaySetting deviceSetting = null;

            // The ID match is case-insensitive, and the first match wins when IDs repeat across
            // groups.
            if (_displaySettings.Count(ds => string.Compare(settingID, ds.Id, true) == 0) > 0)
            {
                deviceSetting = _displaySettings.First(ds => string.Compare(settingID, ds.Id, true) == 0);
            }
            return deviceSetting;
        }

        /// <summary>
        /// Replaces the requested Device Setting with the passed in one.
        /// </summary>
        /// <param name="setting">The Device Setting to replace.</param>
        private void UpdateDeviceSetting(DeviceDisplaySetting setting)
        {
            if (_displaySettings.Count(ds => string.Compare(setting.Id, ds.Id, true) == 0) > 0)
            {
                int index = _displaySettings.FindIndex(item => string.Compare(setting.Id, item.Id, true) == 0);
                _displaySettings[index] = setting;
            }
        }

        /// <summary>
        /// This will return the number of values in a given RxSettings Values Collection
        /// </summary>
        /// <param name="fullSettingPropertyName">The setting name and Values reference i.e. LightExpossure.Values</param>
        /// <returns>Returns an Integer</returns>
        private int GetCount(string fullSettingPropertyName)
        {
            // This returns 0 for any property other than "Values", for an unknown setting, or when
            // Values is null.
            int count = 0;
            string[] pieces = fullSettingPropertyName.Split('.');
            string settingName = pieces[0];
            string settingProp = pieces[1];
            if (settingProp != "Values")
                return count;

            DeviceDisplaySetting item = GetDeviceSetting(settingName);
            if (item != null && item.Values != null)
                count = item.Values.Count;

            return count;
        }

        #endregion

        /// <summary>
        /// This method will round down a number to the nearest ½.
        /// If done, it will also check if the resulting number is below a minimum value.
        /// If it is below the min value, the min value will be returned.
        /// </summary>
        /// <param name="num">The value that will be rounded down to nearest ½.</param>
        /// <param name="minimum">The minimum value allowed.</param>
        /// <returns></returns>
        public decimal RoundDownNearestHalfWithMinimum(decimal num, decimal minimum)
        {
            decimal value = this.RoundDownNearestHalf(num);
            // Example: num 3.2 with minimum 4 rounds to 3 and returns 4.
            return (value < minimum) ? minimum : value;
        }
    }
}
