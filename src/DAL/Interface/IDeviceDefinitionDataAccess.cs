using System.Collections.Generic;
using Encore.DataContainers.Prescription;

namespace Encore.DAL.Interface
{
    /// <summary>
    /// The stored device definitions and the reference documents they are read with. Documents
    /// are stored encrypted and Base64 encoded; a missing one reads as an empty string.
    /// </summary>
    public interface IDeviceDefinitionDataAccess
    {
        string GetDeviceDefinition(string deviceCode);

        string GetSchema(string schemaName);

        string GetEncodingDefinition(string transportType, string majorVersion, string minorVersion);

        string GetTranslation();

        string GetSerialNumberValidationDefinition(string serialNumberType);

        IList<string> GetCurrentSupportedGroups();

        int InsertDevice(string username, int companyID, string name, string description, string deviceCode, string definition, DeviceCategory deviceCategory, bool supportsMixedRx);

        void InsertImportedDevice(string username, int companyID, int deviceID, string deviceCode, byte[] deviceFile);

        void InsertSerialNumberValidationDefinition(string serialNumberType, string definition);

        void InsertDeviceSupport(int deviceID, string transportType);

        void InsertDeviceModel(int deviceID, string unitModelNumber, string username);

        void InsertDeviceMode(string deviceCode, string mode, string modeAttribute, string username);

        void UpdatePrescriptionTranslation(string translation, string username);
    }
}
