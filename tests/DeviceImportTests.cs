/*
 * Tests that import the ZB300 sample device file, then read back what the import stored: database
 * rows, the encrypted definition, translations and the prescription definition built from it. Each
 * test works against the shared "Database" collection, so ZB300 and ASV1 are already imported when
 * these tests run. Invalid definitions are stored and fail only when a look-up parses them. The
 * tests also rely on each GetDeviceDefinition call handing out its own copy, so one test's edits
 * never reach another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Encore.BL.DeviceDefinition.Parser;
using Encore.DataContainers.Prescription;
using Encore.Encryption;
using Encore.Exception;
using Xunit;

namespace Encore.Tests
{
    /// <summary>
    /// Importing device files, and the look-ups, translations and prescription definitions read
    /// from what was imported.
    /// </summary>
    [Collection("Database")]
    public class DeviceImportTests
    {
        /// <summary>
        /// Raw text of the sample definition, read once. It is both the plaintext that decryption
        /// must reproduce and the template that the failure tests edit into new devices.
        /// </summary>
        private static readonly string s_definition = File.ReadAllText(SampleDevices.Data("ZB300.xml"));

        [Fact]
        public void Import_stores_the_device_encrypted_with_its_models_modes_serial_numbers_and_translation()
        {
            // Mixed prescriptions are off for ZB300: SupportsMixedRx is stored as 0.
            Assert.Equal(1L, SampleDevices.Sql("SELECT COUNT(*) FROM Device WHERE DeviceCode = 'ZB300' AND Category = 'SLEEP' AND SupportsMixedRx = 0"));
            // The import records the importing user alongside the device; "tester" is the user
            // these tests import with.
            Assert.Equal(1L, SampleDevices.Sql("SELECT COUNT(*) FROM ImportedDevice WHERE DeviceCode = 'ZB300' AND ImportedBy = 'tester'"));
            // The subquery sorts before group_concat, so the expected list is alphabetical, not in
            // the definition's order (US, then EU).
            Assert.Equal("ZB300-EU,ZB300-US", SampleDevices.Sql("SELECT group_concat(UnitModelNumber) FROM (SELECT UnitModelNumber FROM DeviceModel m JOIN Device d ON d.DeviceID = m.DeviceID WHERE d.DeviceCode = 'ZB300' ORDER BY 1)"));
            Assert.Equal("Modem,SDCard", SampleDevices.Sql("SELECT group_concat(TransportType) FROM (SELECT TransportType FROM DeviceSupport s JOIN Device d ON d.DeviceID = s.DeviceID WHERE d.DeviceCode = 'ZB300' ORDER BY 1)"));
            // Each mode row is stored once per mode attribute, so CPAP appears twice (Flex and
            // None) and AutoCPAP once.
            Assert.Equal("AutoCPAP/None,CPAP/Flex,CPAP/None", SampleDevices.Sql("SELECT group_concat(m) FROM (SELECT Mode || '/' || ModeAttribute AS m FROM DeviceMode WHERE DeviceCode = 'ZB300' ORDER BY 1)"));
            Assert.Equal(1L, SampleDevices.Sql("SELECT COUNT(*) FROM SerialNumberValidationDefinition WHERE SerialNumberType = 'ZBSerial'"));
            // The import writes exactly one audit entry, with the device code as its detail.
            Assert.Equal(1L, SampleDevices.Sql("SELECT COUNT(*) FROM AuditLog WHERE UserAction = 'DeviceFileImport' AND Detail = 'ZB300'"));

            // Stored with Aes, read back with Rijndael.
            byte[] stored = Convert.FromBase64String((string)SampleDevices.Sql("SELECT Definition FROM Device WHERE DeviceCode = 'ZB300'"));
            // The IV and key bytes match those the import encrypts with, so decryption must give
            // back the sample file exactly, byte for byte as UTF-8.
            Decryptor decryptor = new Decryptor(EncryptionAlgorithm.Rijndael) { IV = new byte[8] };
            Assert.Equal(s_definition, Encoding.UTF8.GetString(decryptor.Decrypt(stored, new byte[8])));

            // Translations are keyed by id, and the device code itself is an id that carries the
            // device's display name.
            Assert.Equal("Zephyr Breeze 300", DeviceDefinitionUtilities.GetTranslations(new CultureInfo("en-US"))["ZB300"]);
        }

        [Fact]
        public void A_device_is_imported_once_and_a_failed_import_leaves_nothing_stored()
        {
            // A second file with the same device code is refused before anything is written, with
            // an ArgumentException naming the duplicate.
            ArgumentException again = Assert.Throws<ArgumentException>(() => SampleDevices.Import(
                SampleDevices.DeviceFile("ZB300", s_definition, "", "<Translation Id='ZB300' en='Again' />")));
            Assert.Contains("already exists", again.Message);

            // The translation block is not XML, so the import fails after the device rows went in.
            string broken = s_definition.Replace("Id=\"ZB300\"", "Id=\"BROKEN\"").Replace("\"ZBSerial\"", "\"BrokenSerial\"");
            // Any exception type is accepted; what matters is that none of the rows written before
            // the failure survive.
            Assert.ThrowsAny<System.Exception>(() => SampleDevices.Import(
                SampleDevices.DeviceFile("BROKEN", broken, File.ReadAllText(SampleDevices.Data("ZBSerial.xml")), "not xml")));
            Assert.Equal(0L, SampleDevices.Sql("SELECT COUNT(*) FROM Device WHERE DeviceCode = 'BROKEN'"));
            Assert.Equal(0L, SampleDevices.Sql("SELECT COUNT(*) FROM DeviceMode WHERE DeviceCode = 'BROKEN'"));
            Assert.Equal(0L, SampleDevices.Sql("SELECT COUNT(*) FROM SerialNumberValidationDefinition WHERE SerialNumberType = 'BrokenSerial'"));
            // After the rollback, BROKEN is as unknown to the look-ups as a code that was never
            // imported.
            EncoreNetException missing = Assert.Throws<EncoreNetException>(() => DeviceDefinitionUtilities.GetDeviceCategory("BROKEN"));
            Assert.Contains("Unable to locate device definition XML for BROKEN", missing.Message);
        }

        [Fact]
        public void A_definition_that_fails_its_schema_is_refused_with_the_first_schema_error()
        {
            // Both imports succeed: the schema is not checked when the file is stored. Only the
            // later look-ups parse and validate it.
            SampleDevices.Import(SampleDevices.DeviceFile("BADNUM", s_definition.Replace("Id=\"ZB300\"", "Id=\"BADNUM\"").Replace("DisplaySequence=\"2\"", "DisplaySequence=\"second\""), "", "<Translation Id='BADNUM' en='Bad' />"));
            // Renaming the root element TherapyDevice to Device yields a root the schema does not
            // declare.
            SampleDevices.Import(SampleDevices.DeviceFile("BADROOT", s_definition.Replace("Id=\"ZB300\"", "Id=\"BADROOT\"").Replace("TherapyDevice", "Device"), "", "<Translation Id='BADROOT' en='Bad' />"));

            EncoreNetException badNumber = Assert.Throws<EncoreNetException>(() => DeviceDefinitionUtilities.GetCircuitTypes("BADNUM"));
            Assert.Contains("Schema validation failed", badNumber.Message);
            // Only the first schema error is reported, appended after the fixed "Schema validation
            // failed" text.
            Assert.Contains("The first error is: The 'DisplaySequence' attribute is invalid", badNumber.Message);
            EncoreNetException badRoot = Assert.Throws<EncoreNetException>(() => DeviceDefinitionUtilities.GetCircuitTypes("BADROOT"));
            Assert.Contains("The first error is: The 'Device' element is not declared", badRoot.Message);
        }

        [Fact]
        public void Look_ups_answer_from_the_imported_definition()
        {
            // Translated look-ups read CurrentUICulture, so it is fixed here and set back to en-US
            // after the French check.
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            Assert.Equal(DeviceCategory.SLEEP, DeviceDefinitionUtilities.GetDeviceCategory("ZB300"));
            // ASV1 comes from a second sample device and belongs to a different category.
            Assert.Equal(DeviceCategory.VENT, DeviceDefinitionUtilities.GetDeviceCategory("ASV1"));
            // Country entries keep the definition's order, and an entry can be listed with
            // Supported false.
            Assert.Equal(new[] { "US:True", "CA:True", "FR:False" }, DeviceDefinitionUtilities.GetCountryInformation("ZB300").Select(country => country.CountryCode + ":" + country.Supported));
            Assert.Equal("ZBSerial", DeviceDefinitionUtilities.GetSerialNumberType("ZB300"));
            // Unlike the sorted SQL checks in the first test, these look-ups return lists in
            // document order.
            Assert.Equal(new[] { "ZB300-US", "ZB300-EU" }, DeviceDefinitionUtilities.GetUnitModelNumbers("ZB300"));
            Assert.Equal(new[] { "SDCard", "Modem" }, DeviceDefinitionUtilities.GetSupportedTransportTypes("ZB300"));
            Assert.Equal(new[] { "Standard", "Heated" }, DeviceDefinitionUtilities.GetCircuitTypes("ZB300"));
            Assert.Equal(new[] { "CPAP", "AutoCPAP" }, DeviceDefinitionUtilities.GetUnitModes("ZB300", "Standard"));
            // The Heated circuit offers only CPAP, so the modes offered depend on the circuit
            // type.
            Assert.Equal(new[] { "CPAP" }, DeviceDefinitionUtilities.GetUnitModes("ZB300", "Heated"));
            // The one-argument overload pairs each mode code with its description in the current
            // UI culture.
            Assert.Equal(new[] { "CPAP=Constant pressure", "AutoCPAP=Automatic pressure" }, DeviceDefinitionUtilities.GetUnitModes("ZB300").Select(mode => mode.Key + "=" + mode.Value));
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Equal(new[] { "Pression constante", "Pression automatique" }, DeviceDefinitionUtilities.GetUnitModes("ZB300").Values);
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            Assert.Equal(new[] { "None", "Flex" }, DeviceDefinitionUtilities.GetUnitModeAttributes("ZB300", "Standard", "CPAP"));

            // Encodings are keyed by transport type, and each value is a major and minor version
            // pair (here 1 and 0).
            Dictionary<string, KeyValuePair<string, string>> encodings = DeviceDefinitionUtilities.GetSupportedEncodings("ZB300", "Standard", "CPAP", "None");
            Assert.Equal(new[] { "SDCard=1.0", "Modem=1.0" }, encodings.Select(encoding => encoding.Key + "=" + encoding.Value.Key + "." + encoding.Value.Value));
            Assert.Equal(new[] { "Clock" }, DeviceDefinitionUtilities.GetSupportedConfigurationParameters("ZB300", "Standard", "CPAP", "None"));
            // A configuration parameter carries its own version, separate from the version of the
            // encoding that holds it.
            Assert.Equal("2", DeviceDefinitionUtilities.GetSupportedConfigurationParameterObjects("ZB300", "Standard", "CPAP", "None")["Clock"].MajorVersion);

            EncoreNetException unknown = Assert.Throws<EncoreNetException>(() => DeviceDefinitionUtilities.GetCircuitTypes("NOSUCH"));
            Assert.Contains("Unable to locate device definition XML for NOSUCH", unknown.Message);
        }

        /// <summary>
        /// Each case first reads translations for another culture, so the result cannot come from
        /// whatever an earlier culture left behind. fr-CA gets its own Canadian text, zh-TW falls
        /// back to English, nb-NO gets Norwegian and pt-BR gets the Portuguese text.
        /// </summary>
        [Theory]
        [InlineData("fr-FR", "fr-CA", "Pression constante (CA)")]
        [InlineData("zh-CN", "zh-TW", "Constant pressure")]
        [InlineData("en-US", "nb-NO", "Konstant trykk")]
        [InlineData("pt-PT", "pt-BR", "Pressão constante")]
        public void Each_culture_gets_the_language_the_parser_picks_for_it(string askedBefore, string culture, string cpap)
        {
            DeviceDefinitionUtilities.GetTranslations(new CultureInfo(askedBefore));

            Assert.Equal(cpap, DeviceDefinitionUtilities.GetTranslations(new CultureInfo(culture))["CPAP"]);
        }

        [Fact]
        public void A_culture_reads_its_own_language_and_falls_back_to_english()
        {
            Assert.Equal("Pression constante", DeviceDefinitionUtilities.GetTranslations(new CultureInfo("fr-FR"))["CPAP"]);
            // German has a CPAP text but no text for None, so None comes back in English.
            Dictionary<string, string> german = DeviceDefinitionUtilities.GetTranslations(new CultureInfo("de-DE"));
            Assert.Equal("Konstanter Druck", german["CPAP"]);
            Assert.Equal("No comfort setting", german["None"]);
            Assert.Equal("恒定压力", DeviceDefinitionUtilities.GetTranslations(new CultureInfo("zh-CN"))["CPAP"]);
        }

        [Fact]
        public void The_prescription_definition_holds_typed_ordered_settings_of_the_supported_groups_in_a_copy_per_caller()
        {
            // The type argument names the class whose members the definition's rules are built
            // against.
            DeviceUIPrescriptionDefinition definition = DeviceDefinitionUtilities.GetDeviceDefinition(typeof(DeviceDefinitionBO), "ZB300", "Standard", "CPAP", "None");

            // Only the supported groups appear, in document order.
            Assert.Equal(new[] { "Pressure", "Comfort", "Modem" }, definition.DisplaySettingsGroups.Keys);
            Assert.Equal("ZBSerial", definition.SerialNumberType);
            Assert.True(definition.SerialNumberRequired && definition.SupportsSingleModeRx && !definition.SupportsDualModeRx);

            DeviceDisplaySettingGroup pressure = definition.DisplaySettingsGroups["Pressure"];
            Assert.Equal(new[] { "RampTime", "Pressure", "RampStartPressure" }, pressure.DisplaySettings.Select(setting => setting.Id));
            DeviceDisplaySetting pressureSetting = pressure.DisplaySettings[1];
            // A Range setting's CurrentValue is converted to its ValueType, decimal for Pressure,
            // while RampTime at index 0 comes back as an int.
            Assert.Equal(10m, pressureSetting.CurrentValue);
            Assert.Equal(typeof(decimal), pressureSetting.ValueType);
            Assert.Equal("Range", pressureSetting.Type);
            // Min, Max and Increment stay as the strings in the file; only the current value is
            // typed.
            Assert.Equal(new object[] { "4", "20", "0.5" }, new[] { pressureSetting.Min, pressureSetting.Max, pressureSetting.Increment });
            Assert.Equal(20, pressure.DisplaySettings[0].CurrentValue);
            Assert.True(pressure.DisplaySettings[2].Optional);

            DeviceDisplaySetting reminder = definition.DisplaySettingsGroups["Comfort"].DisplaySettings.Single(setting => setting.Id == "MaskReminderPeriod");
            Assert.Equal(new[] { "Off=0", "Monthly=30", "Quarterly=90" }, reminder.Values.Select(option => option.Key + "=" + option.Value));
            // List option values are converted too, so the third option's 90 is an int, not the
            // text "90".
            Assert.IsType<int>(reminder.Values[2].Value);

            // Changing this copy, and clearing its rules, must leave the next caller's copy
            // untouched, as the following asserts show.
            pressureSetting.CurrentValue = 15m;
            definition.DevicePresentetionRules.Rules.Clear();
            DeviceUIPrescriptionDefinition another = DeviceDefinitionUtilities.GetDeviceDefinition(typeof(DeviceDefinitionBO), "ZB300", "Standard", "CPAP", "None");
            Assert.Equal(10m, another.DisplaySettingsGroups["Pressure"].DisplaySettings[1].CurrentValue);
            // The fresh copy still has all six presentation rules, as does the rule set read on
            // its own.
            Assert.Equal(6, another.DevicePresentetionRules.Rules.Count);
            Assert.Equal(6, DeviceDefinitionUtilities.GetDeviceUIPresentationRules("ZB300", "Standard", "CPAP", "None").Rules.Count);
        }
    }
}
