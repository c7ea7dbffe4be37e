/*
 * Holds a patient's stored prescriptions as a list of prescriptions, each a map from setting Id to
 * a setting that carries its value type and current value, together with the patient, model number
 * and equipment they belong to.
 */
using System;
using System.Collections.Generic;

namespace Encore.DataContainers.Prescription
{
    /// <summary>
    /// A patient's stored prescriptions: for each rank, the settings by Id.
    /// </summary>
    public class DeviceRxData
    {
        public DeviceRxData()
        {
            // DeviceRxSettings has no setter, so this list is never replaced and never null;
            // prescriptions are only added to it.
            DeviceRxSettings = new List<Dictionary<string, DeviceRxSetting>>();
            Equipment = new EquipmentDataContainer();
        }

        public int PatientID { get; set; }

        public string ModelNumber { get; set; }

        public EquipmentDataContainer Equipment { get; set; }

        public List<Dictionary<string, DeviceRxSetting>> DeviceRxSettings { get; }

        /// <summary>
        /// Adds an empty prescription and returns its rank.
        /// </summary>
        public int CreatePrescription()
        {
            // The rank is the new prescription's index in the list, so the first call returns 0
            // and the third returns 2; a rank points to the same prescription only while no
            // earlier entry is removed.
            DeviceRxSettings.Add(new Dictionary<string, DeviceRxSetting>());
            return DeviceRxSettings.Count - 1;
        }
    }

    public class DeviceRxSetting
    {
        public DeviceRxSetting(string id, Type valueType, object currentValue)
        {
            Id = id;
            ValueType = valueType;
            CurrentValue = currentValue;
        }

        public string Id { get; }

        public Type ValueType { get; }

        public object CurrentValue { get; set; }
    }
}
