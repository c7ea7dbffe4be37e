namespace Encore.DataContainers
{
    /// <summary>
    /// The last known status of a device, by serial number.
    /// </summary>
    public class DeviceStatusDataContainer
    {
        public string SerialNumber { get; set; }

        public string DeviceFirmwareVersion { get; set; }

        public int? TotalAutoIQTrialDays { get; set; }
    }

    /// <summary>
    /// The device that a prescription is for.
    /// </summary>
    public class EquipmentDataContainer
    {
        public string SerialNumber { get; set; }
    }
}
