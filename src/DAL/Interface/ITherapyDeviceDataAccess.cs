using System.Collections.Generic;
using Encore.DataContainers;

namespace Encore.DAL.Interface
{
    /// <summary>
    /// What is known of the devices that patients use.
    /// </summary>
    public interface ITherapyDeviceDataAccess
    {
        /// <summary>The device's feature flags for the patient, by feature ID.</summary>
        IDictionary<string, bool> GetDeviceCapableFlagsForPatient(string deviceCode, int patientID);

        /// <summary>The device's last status, or null when none is stored.</summary>
        DeviceStatusDataContainer GetDeviceStatusBySerialNumber(string serialNumber);

        /// <summary>The firmware of the patient's last download from the device, or an empty string.</summary>
        string GetPatientDeviceFirmware(string deviceCode, int patientID);
    }
}
