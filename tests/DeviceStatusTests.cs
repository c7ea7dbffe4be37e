/*
 * Tests of DeviceDefinitionBO look-ups that read per-serial device status, the patient's last
 * download and capabilities, company settings and serial number validation rules. The constructor
 * seeds these tables before each test, and the Prescription helper builds a ZB300
 * Standard/CPAP/None prescription for patient 7 with a given serial number. Serial number
 * requirement is decided from the current thread principal, so that test sets the principal and
 * always clears it afterwards.
 */
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Encore.BL.DeviceDefinition.Parser;
using Encore.BL.Validation;
using Encore.DataContainers.Security;
using Xunit;

namespace Encore.Tests
{
    /// <summary>
    /// Look-ups of stored device status, patient firmware, capabilities and company settings,
    /// and serial number checks.
    /// </summary>
    [Collection("Database")]
    public class DeviceStatusTests
    {
        public DeviceStatusTests()
        {
            // INSERT OR REPLACE keeps the seeding repeatable, since xUnit runs this constructor
            // once per test. The third column is null for ZB3000NEW0, which the auto trial test
            // relies on.
            SampleDevices.Sql("INSERT OR REPLACE INTO DeviceStatus VALUES ('ZB30000028', 'v2.15b', 28), ('ZB30000030', '3.0', 30), ('ZB3000NEW0', '1.0', NULL)");
            SampleDevices.Sql("INSERT OR REPLACE INTO PatientDevice VALUES (7, 'ZB300', 'FW 4.20')");
            SampleDevices.Sql("INSERT OR REPLACE INTO PatientDeviceCapability VALUES (7, 'ZB300', 'AutoTrial', 1), (7, 'ZB300', 'Oximetry', 0)");
            SampleDevices.Sql("INSERT OR REPLACE INTO EntitySetting VALUES (5, 'PCMDeviceSNRequired', 'CompanyEntity', 'true'), (6, 'PCMDeviceSNRequired', 'CompanyEntity', 'false')");
        }

        private static DeviceDefinitionBO Prescription(string serialNumber)
        {
            // The trailing 7 matches the patient rows seeded above, so patient look-ups find FW
            // 4.20 and the capability flags.
            return new DeviceDefinitionBO(DeviceDefinitionUtilities.GetDeviceDefinition(typeof(DeviceDefinitionBO), "ZB300", "Standard", "CPAP", "None"), serialNumber, 7);
        }

        [Fact]
        public void Firmware_comes_from_the_device_status_and_the_patients_last_download()
        {
            // Firmware text "v2.15b" is read as 2.15; a serial with no status row gives 0.
            Assert.Equal(2.15m, Prescription("ZB30000028").GetFirmwareFromSerialNumber());
            Assert.Equal(0m, Prescription("ZB39999999").GetFirmwareFromSerialNumber());
            Assert.Equal(4.20m, Prescription(null).GetPatientDownloadFirmware("ZB300"));
        }

        [Fact]
        public void Auto_trial_days_left_come_from_the_days_used()
        {
            // Days left: 28 days used gives 3 and 30 gives 0, while a null count or no serial
            // gives the full 30. The Nirvana overload with 30 gives 2 for 28 days used.
            Assert.Equal(new[] { 3, 0, 30, 30 }, new[] { "ZB30000028", "ZB30000030", "ZB3000NEW0", null }.Select(serial => Prescription(serial).GetAvalaibleAutoTrialDuration()));
            Assert.Equal(new[] { 2, 0, 30 }, new[] { "ZB30000028", "ZB30000030", "ZB3000NEW0" }.Select(serial => Prescription(serial).GetAvalaibleAutoTrialDurationForNirvana(30)));
        }

        [Fact]
        public void Capabilities_come_from_the_patients_device_flags()
        {
            DeviceDefinitionBO prescription = Prescription(null);
            Assert.True(prescription.GetPatientDeviceCapable("ZB300", "AutoTrial"));
            Assert.False(prescription.GetPatientDeviceCapable("ZB300", "Oximetry"));
            // A capability with no row counts as not capable rather than failing.
            Assert.False(prescription.GetPatientDeviceCapable("ZB300", "Unknown"));
        }

        [Fact]
        public void Serial_numbers_are_checked_against_their_types_rules()
        {
            Assert.Equal(new[] { "SerialNumberLength", "SerialNumberPrefix" },
                         DeviceDefinitionUtilities.GetSerialNumberValidationRules(typeof(SerialNumberValidator), "ZBSerial").Rules.Select(rule => rule.Name));
            // An unknown serial number type yields an empty rule set, not an exception.
            Assert.Empty(DeviceDefinitionUtilities.GetSerialNumberValidationRules(typeof(SerialNumberValidator), "NoSuchType").Rules);

            Assert.True(Prescription("ZB30012345").GetIsSerialNumberValid());
            Assert.False(Prescription("XY30012345").GetIsSerialNumberValid());
            // The results carry the failing rule's name. "ZB1" keeps the prefix and fails only the
            // length rule.
            Assert.Equal(new[] { "SerialNumberLength" }, new SerialNumberValidator("ZBSerial").Validate("ZB1").Select(result => result.Message));
        }

        /// <summary>
        /// Company 5 has the setting true and forces a serial number even when the caller's flag is
        /// false. Company 6 has it false and company 8 has no row, so the flag decides, as it does
        /// for a non-Encore principal or none at all.
        /// </summary>
        [Theory]
        [InlineData(5, false, true)]
        [InlineData(6, true, true)]
        [InlineData(6, false, false)]
        [InlineData(8, true, true)]
        [InlineData(null, false, false)]
        [InlineData(null, true, true, false)]
        public void A_company_that_requires_serial_numbers_overrides_the_callers_flag(int? companyId, bool flag, bool required, bool principalSet = true)
        {
            DeviceDefinitionBO prescription = Prescription(null);
            // Picks an Encore principal for a company, a generic principal without one, or no
            // principal when principalSet is false.
            Thread.CurrentPrincipal = companyId.HasValue
                ? new EncorePrincipal(new EncoreIdentity("user", companyId.Value, OfficeTypes.Clinic), EncoreRoleType.Clinician)
                : principalSet ? new GenericPrincipal(new GenericIdentity("user"), new string[0]) : null;
            try
            {
                prescription.SetSerialNumber(flag);
            }
            finally
            {
                // Cleared in finally so a failing call cannot leave this principal on the thread
                // for later tests.
                Thread.CurrentPrincipal = null;
            }

            Assert.Equal(required, prescription.DeviceDefinition.SerialNumberRequired);
        }
    }
}
