/*
 * Reads per-patient device facts (capability flags, last status by serial number, and firmware),
 * each through one parameterized query on the shared connection.
 */
using System.Collections.Generic;
using System.Linq;
using Encore.DAL.Interface;
using Encore.DataContainers;

namespace Encore.DAL.Sqlite
{
    public class TherapyDeviceDataAccess : SqliteDataAccess, ITherapyDeviceDataAccess
    {
        public IDictionary<string, bool> GetDeviceCapableFlagsForPatient(string deviceCode, int patientID)
        {
            // FeatureID becomes the key, so duplicate feature rows for one device and patient
            // would make ToDictionary throw; no rows give an empty dictionary.
            return ReadRows("SELECT FeatureID, IsSet FROM PatientDeviceCapability WHERE DeviceCode = @deviceCode AND PatientID = @patientID",
                            reader => new KeyValuePair<string, bool>(reader.GetString(0), reader.GetBoolean(1)),
                            ("@deviceCode", deviceCode), ("@patientID", patientID))
                .ToDictionary(flag => flag.Key, flag => flag.Value);
        }

        public DeviceStatusDataContainer GetDeviceStatusBySerialNumber(string serialNumber)
        {
            // Null columns become null properties; FirstOrDefault returns null when no row matches
            // and the first row when several do.
            return ReadRows("SELECT SerialNumber, DeviceFirmwareVersion, TotalAutoIQTrialDays FROM DeviceStatus WHERE SerialNumber = @serialNumber",
                            reader => new DeviceStatusDataContainer
                            {
                                SerialNumber = reader.GetString(0),
                                DeviceFirmwareVersion = reader.IsDBNull(1) ? null : reader.GetString(1),
                                TotalAutoIQTrialDays = reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2)
                            },
                            ("@serialNumber", serialNumber))
                .FirstOrDefault();
        }

        public string GetPatientDeviceFirmware(string deviceCode, int patientID)
        {
            // ReadString turns a missing row or a NULL firmware into an empty string.
            return ReadString("SELECT Firmware FROM PatientDevice WHERE DeviceCode = @deviceCode AND PatientID = @patientID",
                              ("@deviceCode", deviceCode), ("@patientID", patientID));
        }
    }
}
