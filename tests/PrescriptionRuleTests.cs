/*
 * Tests of the validation and presentation rules read from the sample definitions, run against
 * DeviceDefinitionBO and its RxValidator subclass. Validation builds a fresh definition, edits or
 * removes a setting, then runs the validation rule set against an RxValidator that records the
 * names of the failing checks in order. Other tests change values through DeviceDefinitionBO's
 * setters so the rules each change triggers run and cascade. They also cover round-tripping
 * settings through DeviceRxData and the role-based locking of fields. Culture and thread principal
 * changes are restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Workflow.Activities.Rules;
using Encore.BL.DeviceDefinition.Parser;
using Encore.DataContainers.Prescription;
using Encore.DataContainers.Security;
using Xunit;

namespace Encore.Tests
{
    /// <summary>
    /// A caller's type for validation rules: it records the ids of the rules that fail.
    /// </summary>
    public class RxValidator : DeviceDefinitionBO
    {
        /// <summary>
        /// Wraps an already built definition, so a caller can edit settings before the rules run.
        /// </summary>
        public RxValidator(DeviceUIPrescriptionDefinition definition)
            : base(definition)
        {
        }

        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// The rules are validated against RxValidator, so their AddValidationError calls resolve
        /// to this member, which hides the base one, and each failing check's name is recorded.
        /// </summary>
        public new void AddValidationError(string error)
        {
            Errors.Add(error);
        }
    }

    /// <summary>
    /// Validation and presentation rules of the sample devices, run through DeviceDefinitionBO.
    /// </summary>
    [Collection("Database")]
    public class PrescriptionRuleTests
    {
        private const string ZB300 = "ZB300/Standard/CPAP/None";

        /// <param name="device">Model, circuit type, mode and mode attribute, separated by '/'.</param>
        private static DeviceUIPrescriptionDefinition Definition(string device = ZB300)
        {
            // Expects exactly four parts; a shorter string throws IndexOutOfRangeException.
            string[] d = device.Split('/');
            return DeviceDefinitionUtilities.GetDeviceDefinition(typeof(DeviceDefinitionBO), d[0], d[1], d[2], d[3]);
        }

        /// <summary>
        /// missingSettingId removes that setting from every group. A null settingId matches no
        /// setting, so no value changes.
        /// </summary>
        private static List<string> Validate(string settingId, string value, string missingSettingId = null, string device = ZB300)
        {
            DeviceUIPrescriptionDefinition definition = Definition(device);
            foreach (DeviceDisplaySettingGroup group in definition.DisplaySettingsGroups.Values)
            {
                group.DisplaySettings.RemoveAll(setting => setting.Id == missingSettingId);
                foreach (DeviceDisplaySetting setting in group.DisplaySettings.Where(setting => setting.Id == settingId))
                {
                    // Converting with the invariant culture parses "10.25" as a decimal whatever
                    // the current culture; a text that the setting's ValueType cannot hold throws
                    // here.
                    setting.CurrentValue = Convert.ChangeType(value, setting.ValueType, CultureInfo.InvariantCulture);
                }
            }

            // The validator is built after the edits, so the rules see the changed definition.
            RxValidator validator = new RxValidator(definition);
            string[] d = device.Split('/');
            RuleSet rules = DeviceDefinitionUtilities.GetDeviceValidationRules(typeof(RxValidator), d[0], d[1], d[2], d[3]);
            rules.Execute(new RuleExecution(new RuleValidation(typeof(RxValidator), null), validator));
            return validator.Errors;
        }

        /// <summary>
        /// 3.5 is below the minimum of 4 and also drops the pressure under RampStartPressure, so
        /// two checks fail. 10.25 is not a step of 0.5 from the range, and "Maybe" is not a
        /// Humidifier option. On ASV1, 1.2 is a valid TiMax step and 1.25 is not.
        /// </summary>
        [Theory]
        [InlineData("Pressure", "3.5", "PressureAbsoluteMinRangeCheck,RampStartNotAbovePressure")]
        [InlineData("Pressure", "20.5", "PressureAbsoluteMaxRangeCheck")]
        [InlineData("Pressure", "10.25", "PressureIncrementCheck")]
        [InlineData("RampTime", "-5", "RampTimeAbsoluteMinRangeCheck")]
        [InlineData("RampTime", "50", "RampTimeAbsoluteMaxRangeCheck")]
        [InlineData("RampTime", "7", "RampTimeIncrementCheck")]
        [InlineData("Humidifier", "Maybe", "HumidifierListDoesNotContainsValue")]
        [InlineData("MaskReminderText", "x", "MaskReminderTextMinLengthCheck")]
        [InlineData("MaskReminderText", "Replace the mask cushion", "MaskReminderTextMaxLengthCheck")]
        [InlineData("RampStartPressure", "12", "RampStartNotAbovePressure")]
        [InlineData("TiMax", "1.2", "", "ASV1/Standard/ASV/AutoEPAP")]
        [InlineData("TiMax", "1.25", "TiMaxIncrementCheck", "ASV1/Standard/ASV/AutoEPAP")]
        public void Validation_reports_exactly_the_failing_checks(string settingId, string value, string errors, string device = ZB300)
        {
            // RemoveEmptyEntries turns "" into an empty array, so a case with no failing checks
            // expects none.
            Assert.Equal(errors.Split(',', StringSplitOptions.RemoveEmptyEntries), Validate(settingId, value, null, device));
        }

        [Fact]
        public void Validation_passes_the_defaults_and_a_missing_optional_setting_but_not_a_missing_required_one()
        {
            Assert.Empty(Validate(null, null));
            // A missing optional setting passes, while a missing required one fails its exists
            // check.
            Assert.Empty(Validate(null, null, "RampStartPressure"));
            Assert.Equal(new[] { "HumidityLevelSettingExistsCheck" }, Validate(null, null, "HumidityLevel"));
        }

        [Fact]
        public void A_change_reruns_the_rules_it_triggers_and_those_cascade()
        {
            // The constructor loads the definition for the model, so setter calls run the rules
            // they trigger.
            DeviceDefinitionBO prescription = new DeviceDefinitionBO("Standard", "CPAP", "None", "ZB300");

            // Setting Humidifier on runs the rule that enables HumidityLevel.
            prescription.SetStringValue("Humidifier.CurrentValue", "On");
            Assert.True(prescription.GetBooleanValue("HumidityLevel.Enabled"));

            // RampStartPressure at or above the pressure ends the ramp (RampTime 0), which disables RampStartPressure.
            prescription.SetDecimalValue("RampStartPressure.CurrentValue", 12);
            Assert.Equal(0, prescription.GetIntegerValue("RampTime.CurrentValue"));
            Assert.False(prescription.GetBooleanValue("RampStartPressure.Enabled"));
            // The cascade changes RampTime and its enabled state but not Pressure.
            Assert.Equal(10m, prescription.GetDecimalValue("Pressure.CurrentValue"));
        }

        [Fact]
        public void RunRule_runs_a_rule_by_name_and_a_rule_may_run_another()
        {
            DeviceDefinitionBO prescription = new DeviceDefinitionBO("Standard", "CPAP", "None", "ZB300");
            DeviceDisplaySetting rampTime = prescription.DisplaySettings.Single(setting => setting.Id == "RampTime");

            rampTime.CurrentValue = 40;
            // The name is given with a leading space and in lower case, and the rule still runs,
            // bringing 40 down to 30.
            prescription.RunRule(" migrate.zb300.ramptime");
            Assert.Equal(30, rampTime.CurrentValue);

            rampTime.CurrentValue = 45;
            // Setting MaskType to FullFace triggers a rule that runs the same migration rule, so
            // 45 is also brought down to 30.
            prescription.SetStringValue("MaskType.CurrentValue", "FullFace");
            Assert.Equal(30, rampTime.CurrentValue);
        }

        [Fact]
        public void Presentation_rules_that_change_values_run_only_when_asked_for()
        {
            // Direct CurrentValue assignments below run no rules; only the explicit
            // RunPresentationRules calls do.
            DeviceDefinitionBO prescription = new DeviceDefinitionBO("Standard", "CPAP", "None", "ZB300");
            Dictionary<string, DeviceDisplaySetting> settings = prescription.DisplaySettings.ToDictionary(setting => setting.Id);
            settings["Humidifier"].CurrentValue = "On";
            settings["RampTime"].CurrentValue = 40;
            settings["RampStartPressure"].CurrentValue = 15m;

            // With false, HumidityLevel is enabled and RampTime is brought to 30, but
            // RampStartPressure keeps its 15.
            prescription.RunPresentationRules(false);
            Assert.True(settings["HumidityLevel"].Enabled);
            Assert.Equal(30, settings["RampTime"].CurrentValue);
            Assert.Equal(15m, settings["RampStartPressure"].CurrentValue);

            // With true, RampStartPressure is set to the pressure (10), and that ends the ramp, so
            // RampTime becomes 0.
            prescription.RunPresentationRules(true);
            Assert.Equal(10m, settings["RampStartPressure"].CurrentValue);
            Assert.Equal(0, settings["RampTime"].CurrentValue);
        }

        [Fact]
        public void ASV_linkage_keeps_the_pressures_consistent()
        {
            DeviceDefinitionBO asv = new DeviceDefinitionBO("Standard", "ASV", "AutoEPAP", "ASV1");
            Func<string, decimal> value = id => asv.GetDecimalValue(id + ".CurrentValue");

            // MaxPressure 20 under MinEPAP 8 + MaxPS 15: EPAP would be 5, its floor is 6, so PS becomes 14.
            asv.SetDecimalValue("MaxPressure.CurrentValue", 20);
            Assert.Equal(new[] { 20m, 6m, 14m }, new[] { value("MaxPressure"), value("MinEPAP"), value("MaxPressureSupport") });

            // MaxEPAP 19 leaves 1 for MinPS, under its minimum of 3, so MaxPressure rises to 22.
            asv.SetDecimalValue("MaxEPAP.CurrentValue", 19);
            Assert.Equal(22m, value("MaxPressure"));
            Assert.Equal(3m, value("MinPressureSupport"));
            Assert.True(value("MaxPressure") >= value("MinEPAP") + value("MaxPressureSupport"));
            Assert.True(value("MaxPressure") >= value("MaxEPAP") + value("MinPressureSupport"));

            // A ramp start above MinEPAP raises MinEPAP to match it.
            asv.SetDecimalValue("RampStartPressure.CurrentValue", 9);
            Assert.Equal(9m, value("MinEPAP"));
        }

        [Fact]
        public void List_options_set_from_text_keep_their_value_type_in_a_comma_decimal_culture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German uses a comma as the decimal separator, the same character that splits each
            // option's pair.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                DeviceDefinitionBO asv = new DeviceDefinitionBO("Standard", "ASV", "AutoEPAP", "ASV1");
                // The text is read as "(label,value)" pairs, and each value keeps the type of the
                // setting's options: decimals for RiseTime and strings for MaskType.
                asv.SetStringValues("RiseTime.Values", "(Short,0.3),(Long,0.6)");
                Assert.Equal(new object[] { 0.3m, 0.6m }, asv.DisplaySettings.Single(setting => setting.Id == "RiseTime").Values.Select(option => option.Value));

                DeviceDefinitionBO prescription = new DeviceDefinitionBO("Standard", "CPAP", "None", "ZB300");
                prescription.SetStringValues("MaskType.Values", "(Nasal mask,Nasal),(Full face mask,FullFace)");
                Assert.Equal(new object[] { "Nasal", "FullFace" }, prescription.DisplaySettings.Single(setting => setting.Id == "MaskType").Values.Select(option => option.Value));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Settings_go_out_to_and_come_back_from_DeviceRxData()
        {
            DeviceDefinitionBO prescription = new DeviceDefinitionBO("Standard", "CPAP", "None", "ZB300");
            prescription.SetDecimalValue("Pressure.CurrentValue", 12.5m);

            // The model number goes into its own field rather than into the settings dictionary.
            DeviceRxData data = prescription.GetDevicePrescriptionSettingsOnly();
            Assert.Equal("ZB300-US", data.ModelNumber);
            Assert.Equal(12.5m, data.DeviceRxSettings[0]["Pressure"].CurrentValue);
            Assert.False(data.DeviceRxSettings[0].ContainsKey("ModelNumber"));

            // Removing entries from the data checks what the loading constructor does when a
            // setting is missing.
            data.DeviceRxSettings[0].Remove("RampTime");
            data.DeviceRxSettings[0].Remove("UseModem");
            data.ModelNumber = "ZB300-EU";
            data.Equipment.SerialNumber = "ZB30012345";
            // Model number and serial number come back as settings read from the data's own
            // fields.
            DeviceDefinitionBO loaded = new DeviceDefinitionBO(data, Definition(), 0, true);

            Assert.Equal(12.5m, loaded.GetDecimalValue("Pressure.CurrentValue"));
            Assert.Equal("ZB300-EU", loaded.GetStringValue("ModelNumber.CurrentValue"));
            Assert.Equal("ZB30012345", loaded.GetStringValue("SerialNumber.CurrentValue"));
            // A missing RampTime loads as null, while a missing UseModem loads as "No".
            Assert.True(loaded.IsValueNull("RampTime.CurrentValue"));
            Assert.Equal("No", loaded.GetStringValue("UseModem.CurrentValue"));
        }

        /// <summary>
        /// The four fields are locked for physicians and clinicians at Patient access, and for
        /// homecare administrators at HomecareProvider access. They stay enabled for a homecare
        /// administrator at Patient access and for a physician at HomecareProvider access.
        /// </summary>
        [Theory]
        [InlineData(EncoreRoleType.Physician, OfficeTypes.Clinic, AccessLevelTypes.Patient, true)]
        [InlineData(EncoreRoleType.Clinician, OfficeTypes.Clinic, AccessLevelTypes.Patient, true)]
        [InlineData(EncoreRoleType.Administrator, OfficeTypes.HomecareProvider, AccessLevelTypes.HomecareProvider, true)]
        [InlineData(EncoreRoleType.Administrator, OfficeTypes.HomecareProvider, AccessLevelTypes.Patient, false)]
        [InlineData(EncoreRoleType.Physician, OfficeTypes.Clinic, AccessLevelTypes.HomecareProvider, false)]
        public void Security_locks_the_reminder_modem_and_id_fields_for_whom_it_names(EncoreRoleType role, OfficeTypes office, AccessLevelTypes level, bool locked)
        {
            DeviceDefinitionBO prescription = new DeviceDefinitionBO("Standard", "CPAP", "None", "ZB300");
            // ProcessSecurity reads the role and office from the thread principal, which is
            // cleared in finally whatever happens.
            Thread.CurrentPrincipal = new EncorePrincipal(new EncoreIdentity("user", 1, office), role);
            try
            {
                prescription.ProcessSecurity(level);
            }
            finally
            {
                Thread.CurrentPrincipal = null;
            }

            string[] lockable = { "MaskReminderPeriod", "MaskReminderText", "UseModem", "EncoreID" };
            Assert.All(lockable, id => Assert.Equal(!locked, prescription.GetBooleanValue(id + ".Enabled")));
            // Pressure is not among the lockable fields and stays enabled in every case.
            Assert.True(prescription.GetBooleanValue("Pressure.Enabled"));
        }
    }
}
