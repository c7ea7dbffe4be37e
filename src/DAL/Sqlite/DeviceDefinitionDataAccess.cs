/*
 * Reads and writes the device definition tables, binding every value as a parameter and running
 * every command through the shared transaction object. Because of this, an import made of several
 * inserts is committed or rolled back together when a transaction is open. Look-ups return the
 * first column of the first matching row as text, and each insert writes one row.
 */
using System.Collections.Generic;
using Encore.DAL.Interface;
using Encore.DataContainers.Prescription;

namespace Encore.DAL.Sqlite
{
    public class DeviceDefinitionDataAccess : SqliteDataAccess, IDeviceDefinitionDataAccess
    {
        public string GetDeviceDefinition(string deviceCode)
        {
            return ReadString("SELECT Definition FROM Device WHERE DeviceCode = @deviceCode", ("@deviceCode", deviceCode));
        }

        public string GetSchema(string schemaName)
        {
            return ReadString("SELECT Definition FROM XmlSchema WHERE Name = @name", ("@name", schemaName));
        }

        public string GetEncodingDefinition(string transportType, string majorVersion, string minorVersion)
        {
            // All three parts must match; if several rows do, the first one returned is used.
            return ReadString("SELECT Definition FROM EncodingDefinition WHERE TransportType = @transportType AND MajorVersion = @major AND MinorVersion = @minor",
                              ("@transportType", transportType), ("@major", majorVersion), ("@minor", minorVersion));
        }

        public string GetTranslation()
        {
            // There is a single translation document, the row with TranslationID 1 that database
            // creation seeds; UpdatePrescriptionTranslation rewrites that same row.
            return ReadString("SELECT Definition FROM PrescriptionTranslation WHERE TranslationID = 1");
        }

        public string GetSerialNumberValidationDefinition(string serialNumberType)
        {
            return ReadString("SELECT Definition FROM SerialNumberValidationDefinition WHERE SerialNumberType = @serialNumberType",
                              ("@serialNumberType", serialNumberType));
        }

        public IList<string> GetCurrentSupportedGroups()
        {
            // Sorting by name gives callers the groups in a stable order.
            return ReadRows("SELECT Name FROM SupportedGroup ORDER BY Name", reader => reader.GetString(0));
        }

        public int InsertDevice(string username, int companyID, string name, string description, string deviceCode, string definition, DeviceCategory deviceCategory, bool supportsMixedRx)
        {
            // The insert and the rowid query run as one command. The insert yields no rows, so
            // ExecuteScalar returns the new Device row's rowid; ReadInt converts it, and callers
            // pass it as the deviceID of the other inserts. The category is stored by its enum
            // name.
            return ReadInt("INSERT INTO Device (DeviceCode, Name, Description, Definition, Category, SupportsMixedRx, CompanyID, CreatedBy) " +
                           "VALUES (@deviceCode, @name, @description, @definition, @category, @supportsMixedRx, @companyID, @username); SELECT last_insert_rowid();",
                           ("@deviceCode", deviceCode), ("@name", name), ("@description", description), ("@definition", definition),
                           ("@category", deviceCategory.ToString()), ("@supportsMixedRx", supportsMixedRx), ("@companyID", companyID), ("@username", username));
        }

        public void InsertImportedDevice(string username, int companyID, int deviceID, string deviceCode, byte[] deviceFile)
        {
            // The whole device file is kept as a blob beside the device id it produced.
            Execute("INSERT INTO ImportedDevice (DeviceID, DeviceCode, CompanyID, DeviceFile, ImportedBy) VALUES (@deviceID, @deviceCode, @companyID, @deviceFile, @username)",
                    ("@deviceID", deviceID), ("@deviceCode", deviceCode), ("@companyID", companyID), ("@deviceFile", deviceFile), ("@username", username));
        }

        public void InsertSerialNumberValidationDefinition(string serialNumberType, string definition)
        {
            Execute("INSERT INTO SerialNumberValidationDefinition (SerialNumberType, Definition) VALUES (@serialNumberType, @definition)",
                    ("@serialNumberType", serialNumberType), ("@definition", definition));
        }

        public void InsertDeviceSupport(int deviceID, string transportType)
        {
            Execute("INSERT INTO DeviceSupport (DeviceID, TransportType) VALUES (@deviceID, @transportType)",
                    ("@deviceID", deviceID), ("@transportType", transportType));
        }

        public void InsertDeviceModel(int deviceID, string unitModelNumber, string username)
        {
            Execute("INSERT INTO DeviceModel (DeviceID, UnitModelNumber, CreatedBy) VALUES (@deviceID, @unitModelNumber, @username)",
                    ("@deviceID", deviceID), ("@unitModelNumber", unitModelNumber), ("@username", username));
        }

        public void InsertDeviceMode(string deviceCode, string mode, string modeAttribute, string username)
        {
            // Modes are keyed by device code, not device id, unlike support and model rows.
            Execute("INSERT INTO DeviceMode (DeviceCode, Mode, ModeAttribute, CreatedBy) VALUES (@deviceCode, @mode, @modeAttribute, @username)",
                    ("@deviceCode", deviceCode), ("@mode", mode), ("@modeAttribute", modeAttribute), ("@username", username));
        }

        public void UpdatePrescriptionTranslation(string translation, string username)
        {
            // This targets only the seeded row; if that row is absent, the update changes nothing
            // and raises no error.
            Execute("UPDATE PrescriptionTranslation SET Definition = @translation, UpdatedBy = @username WHERE TranslationID = 1",
                    ("@translation", translation), ("@username", username));
        }
    }
}
