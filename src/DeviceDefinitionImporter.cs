/*
 * Imports a device file into the database inside one transaction. The file's first line is a
 * format version and its second a comma-separated header of a device code and byte offsets. Those
 * offsets locate GZip-compressed XML blocks for the device definition, serial number validation
 * and translations. ImportDevice parses the version and keeps the whole raw file,
 * HandleDeviceImport loads a version 1 header, and InsertImportedDeviceInfo decompresses the
 * blocks and writes the device, its rows and the merged translations in a fixed order. Definitions
 * are stored AES-encrypted and Base64-encoded with the shared key and IV from
 * DeviceDefinitionParser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Encore.DAL.Interface;
using System.Xml.Linq;
using Encore.SqlServer.Contract;
using Encore.Encryption;
using Encore.DataContainers.Prescription;
using Encore.DI;
using Encore.DataContainers;
using Encore.Auditor;
namespace Encore.BL.DeviceDefinition.Parser
{
    public class DeviceDefinitionImporter
    {
        /// <summary>
        /// Resolved by name from the DI container in the constructor; every insert made during an
        /// import runs inside its transaction.
        /// </summary>
        private IDALTransaction _dalTransaction;
        private IDeviceDefinitionDataAccess _deviceDefinitionDataAccess;
        private string _username;
        private int _companyID;
        /// <summary>
        /// Set by ImportDevice from the file's first line; HandleDeviceImport uses it to choose the
        /// header layout.
        /// </summary>
        private int _deviceFileVersion;
        /// <summary>
        /// Raw bytes of the entire file, captured before parsing and later stored with the
        /// imported-device record.
        /// </summary>
        private byte[] _deviceFileBytes;
        
        public DeviceDefinitionImporter(string username, int companyID)
        {
            _dalTransaction = (IDALTransaction)DIContext.GetObject("DALTransaction");
            _deviceDefinitionDataAccess = (IDeviceDefinitionDataAccess)DIContext.GetObject("DeviceDefinitionDataAccess");
            _username = username;
            _companyID = companyID;
        }

        /// <summary>
        /// Reads the version line, then the whole stream, then the header and blocks; the header
        /// line is still read through the reader after the raw bytes are copied.
        /// </summary>
        public void ImportDevice(StreamReader deviceFileReader)
        {
            _deviceFileVersion = int.Parse(deviceFileReader.ReadLine());
            _deviceFileBytes = GetDeviceFileBytes(deviceFileReader);
            HandleDeviceImport(deviceFileReader);
        }

        /// <summary>
        /// Only version 1 is handled; any other version returned by the factory falls to the
        /// default branch and imports nothing without raising an error.
        /// </summary>
        private void HandleDeviceImport(StreamReader deviceFileReader)
        {
            DeviceFileHeader deviceFileHeader = DeviceFileHeader.DeviceFileHeaderFactory(_deviceFileVersion);
            switch(deviceFileHeader.Version)
            {
                case 1:
                    string[] deviceFileHeaderValues = deviceFileReader.ReadLine().Split(new char[] { ',' });
                    DeviceFileHeader_Ver1 deviceFileHeader_Ver1 = LoadDeviceFileHeader((DeviceFileHeader_Ver1)deviceFileHeader, deviceFileHeaderValues);
                    InsertImportedDeviceInfo(deviceFileHeader_Ver1, deviceFileReader);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Expects at least seven fields in order: code, then start and end offsets for the
        /// definition, serial validation and translation blocks; fewer fields throw
        /// IndexOutOfRangeException and non-numeric offsets throw FormatException. For example
        /// "D1,100,250,250,300,300,420" gives a definition block covering bytes 100 to 249.
        /// </summary>
        private DeviceFileHeader_Ver1 LoadDeviceFileHeader(DeviceFileHeader_Ver1 deviceFileHeaderToLoad, string[] deviceFileHeaderValues)
        {
            deviceFileHeaderToLoad.DeviceCode = deviceFileHeaderValues[0];
            deviceFileHeaderToLoad.DeviceDefinitionStartOffset = int.Parse(deviceFileHeaderValues[1]);
            deviceFileHeaderToLoad.DeviceDefinitionEndOffset = int.Parse(deviceFileHeaderValues[2]);
            deviceFileHeaderToLoad.SerialNumberValidationDefinitionStartOffset = int.Parse(deviceFileHeaderValues[3]);
            deviceFileHeaderToLoad.SerialNumberValidationDefinitionEndOffset = int.Parse(deviceFileHeaderValues[4]);
            deviceFileHeaderToLoad.TranslationsStartOffset = int.Parse(deviceFileHeaderValues[5]);
            deviceFileHeaderToLoad.TranslationsEndOffset = int.Parse(deviceFileHeaderValues[6]);
            return deviceFileHeaderToLoad;
        }

        private void InsertImportedDeviceInfo(DeviceFileHeader_Ver1 deviceFileHeader, StreamReader deviceFileReader)
        {
            // The duplicate check uses the header's code, while the rows written later use the Id
            // attribute of the XML root.
            if (!string.IsNullOrEmpty(_deviceDefinitionDataAccess.GetDeviceDefinition(deviceFileHeader.DeviceCode)))
            {
                throw new ArgumentException(string.Format("The device {0} already exists.", deviceFileHeader.DeviceCode));
            }
            // Both blocks are decompressed and the definition parsed before the transaction
            // starts, so malformed input fails with nothing yet written.
            string deviceDefinitionXml = GetZippedXmlBlock(deviceFileReader, deviceFileHeader.DeviceDefinitionStartOffset, deviceFileHeader.DeviceDefinitionEndOffset);
            string translationsXml = GetZippedXmlBlock(deviceFileReader, deviceFileHeader.TranslationsStartOffset, deviceFileHeader.TranslationsEndOffset);
            XDocument deviceDefinitionXmlDoc = XDocument.Parse(deviceDefinitionXml);
            _dalTransaction.BeginTransaction();
            try
            {
                string deviceCode;
                int deviceID;
                // InsertDevice must run first because the device ID it returns keys the
                // imported-device, support-type and model rows.
                InsertDevice(deviceDefinitionXml, deviceDefinitionXmlDoc, out deviceCode, out deviceID);
                InsertImportedDevice(deviceCode, deviceID);
                InsertSerialNumberValidationDefinition(deviceFileReader, deviceFileHeader, deviceDefinitionXmlDoc);
                InsertDeviceSupportTypes(deviceDefinitionXmlDoc, deviceID);
                InsertDeviceModels(deviceDefinitionXmlDoc, deviceID);
                InsertDeviceModes(deviceDefinitionXmlDoc, deviceCode);
                InsertPrescriptionTranslations(translationsXml);
                _dalTransaction.CommitTransaction();
            }
            catch (System.Exception)
            {
                // Any failure undoes every insert and rethrows, so the audit entry below is
                // written only after a successful commit.
                _dalTransaction.RollbackTransaction();
                throw;
            }
            AuditBL.LogAudit(UserAction.DeviceFileImport, _companyID, 0, 0, 0, deviceFileHeader.DeviceCode);
        }

        /// <summary>
        /// Read-modify-write of a single stored translation document: decrypt and parse it, append
        /// the new block as a child of its root, then re-encrypt it with the same key and IV and
        /// save it under the importing user.
        /// </summary>
        private void InsertPrescriptionTranslations(string translationsXml)
        {
            Decryptor decryptor = new Decryptor(EncryptionAlgorithm.Aes);
            Encryptor encryptor = new Encryptor(EncryptionAlgorithm.Aes);
            decryptor.IV = DeviceDefinitionParser.s_IV;
            encryptor.IV = DeviceDefinitionParser.s_IV;
            string encryptedPrescriptionTranslation = _deviceDefinitionDataAccess.GetTranslation();
            string decryptedPrescriptionTranslation = Encoding.UTF8.GetString(decryptor.Decrypt(Convert.FromBase64String(encryptedPrescriptionTranslation), DeviceDefinitionParser.s_key));
            XDocument prescriptionTranslationXmlDoc = XDocument.Parse(decryptedPrescriptionTranslation);
            prescriptionTranslationXmlDoc.Root.Add(XElement.Parse(translationsXml));
            encryptedPrescriptionTranslation = Convert.ToBase64String(encryptor.Encrypt(Encoding.UTF8.GetBytes(prescriptionTranslationXmlDoc.ToString()), DeviceDefinitionParser.s_key));
            _deviceDefinitionDataAccess.UpdatePrescriptionTranslation(encryptedPrescriptionTranslation, _username);
        }

        private void InsertDeviceModes(XDocument deviceDefinitionXmlDoc, string deviceCode)
        {
            // Each ModeAttribute yields the pair (parent element's Id, its own Id); Distinct drops
            // repeats, so two ModeAttribute elements with Id "X" under a parent with Id "M1"
            // produce a single insert.
            IEnumerable<string[]> modes = deviceDefinitionXmlDoc.Descendants(XName.Get("ModeAttribute")).
                Select(modeAttributeElement => new string[] { modeAttributeElement.Parent.Attribute(XName.Get("Id")).Value, modeAttributeElement.Attribute(XName.Get("Id")).Value }  ).Distinct(new StringArrayComparer());
            foreach (string[] mode in modes)
            {
                _deviceDefinitionDataAccess.InsertDeviceMode(deviceCode, mode[0], mode[1], _username);
            }
        }

        private class StringArrayComparer : IEqualityComparer<string[]>
        {
            /// <summary>
            /// Arrays are equal only when they have the same length and the same strings in the
            /// same order.
            /// </summary>
            public bool Equals(string[] x, string[] y)
            {
                return x.SequenceEqual(y);
            }

            public int GetHashCode(string[] obj)
            {
                // Joins the items with "|", so ["M1","X"] hashes as "M1|X"; Aggregate without a
                // seed throws on an empty array, but mode pairs always hold two items.
                return obj.Aggregate((accumulator, item) => accumulator + "|" + item).GetHashCode();
            }
        }

        private void InsertDeviceModels(XDocument deviceDefinitionXmlDoc, int deviceID)
        {
            // Every UnitModelNumber element anywhere in the document becomes one model row, with
            // no removal of duplicates.
            IEnumerable<string> unitModelNumbers = deviceDefinitionXmlDoc.Descendants(XName.Get("UnitModelNumber")).Select(unitModelElement => unitModelElement.Value);
            foreach (String unitModelNumber in unitModelNumbers)
            {
                _deviceDefinitionDataAccess.InsertDeviceModel(deviceID, unitModelNumber, _username);
            }
        }

        private void InsertDeviceSupportTypes(XDocument deviceDefinitionXmlDoc, int deviceID)
        {
            // Every TransportType element anywhere in the document is inserted as one support row
            // for the device.
            IEnumerable<string> transportTypes = deviceDefinitionXmlDoc.Descendants(XName.Get("TransportType")).Select(transportTypeElement => transportTypeElement.Value);
            foreach (String transportType in transportTypes)
            {
                _deviceDefinitionDataAccess.InsertDeviceSupport(deviceID, transportType);
            }
        }

        private void InsertSerialNumberValidationDefinition(StreamReader deviceFileReader, DeviceFileHeader_Ver1 deviceFileHeader, XDocument deviceDefinitionXmlDoc)
        {
            string serialNumberType = deviceDefinitionXmlDoc.Root.Attribute(XName.Get("SerialNumberType")).Value;
            // The comparison ignores case; types "na" and "dumb", and types that already have a
            // stored definition, are skipped, so that block is read only when it is needed.
            if (serialNumberType.ToLower() != "na" && serialNumberType.ToLower() != "dumb" &&
                string.IsNullOrEmpty(_deviceDefinitionDataAccess.GetSerialNumberValidationDefinition(serialNumberType)))
            {
                string serialNumberZippedXmlBlock = GetZippedXmlBlock(deviceFileReader, deviceFileHeader.SerialNumberValidationDefinitionStartOffset, deviceFileHeader.SerialNumberValidationDefinitionEndOffset);
                Encryptor ed = new Encryptor(EncryptionAlgorithm.Aes);
                ed.IV = DeviceDefinitionParser.s_IV;
                // What is stored is the decompressed XML text, encrypted and then Base64-encoded
                // under the serial number type.
                byte[] encryptedSerialNumberZippedXmlBlockBytes = ed.Encrypt(Encoding.UTF8.GetBytes(serialNumberZippedXmlBlock), DeviceDefinitionParser.s_key);
                _deviceDefinitionDataAccess.InsertSerialNumberValidationDefinition(
                    serialNumberType, Convert.ToBase64String(encryptedSerialNumberZippedXmlBlockBytes));
            }
        }

        private void InsertImportedDevice(string deviceCode, int deviceID)
        {
            // Links the new device ID and code to the user, company and raw file bytes captured by
            // ImportDevice.
            _deviceDefinitionDataAccess.InsertImportedDevice(_username, _companyID, deviceID, deviceCode, _deviceFileBytes);
        }

        private void InsertDevice(string deviceDefinitionXml, XDocument deviceDefinitionXmlDoc, out string deviceCode, out int deviceID)
        {
            // Id, Name, SupportsDualModeRx and Category must all be present on the root, since a
            // missing attribute makes .Value throw.
            deviceCode = deviceDefinitionXmlDoc.Root.Attribute(XName.Get("Id")).Value;
            string name = deviceDefinitionXmlDoc.Root.Attribute(XName.Get("Name")).Value;
            bool supportMixed = deviceDefinitionXmlDoc.Root.Attribute(XName.Get("SupportsDualModeRx")).Value.ToLower() == "true";
            string deviceCategoryString = deviceDefinitionXmlDoc.Root.Attribute(XName.Get("Category")).Value;
            // Enum.Parse is case-sensitive here and throws ArgumentException for a name that is
            // not a DeviceCategory member.
            DeviceCategory deviceCategory = (DeviceCategory)Enum.Parse(typeof(DeviceCategory), deviceCategoryString);
            Encryptor ed = new Encryptor(EncryptionAlgorithm.Aes);
            ed.IV = DeviceDefinitionParser.s_IV;
            byte[] encryptedDeviceDefinitionXmlBytes = ed.Encrypt(Encoding.UTF8.GetBytes(deviceDefinitionXml), DeviceDefinitionParser.s_key);
            // The complete definition XML is stored encrypted; the returned ID is passed to the
            // later inserts.
            deviceID = _deviceDefinitionDataAccess.InsertDevice(_username, _companyID, name, null, deviceCode, Convert.ToBase64String(encryptedDeviceDefinitionXmlBytes), deviceCategory, supportMixed);
        }


        private static byte[] GetDeviceFileBytes(StreamReader deviceFileReader)
        {
            // Needs a seekable stream of known length; the buffer is sized to the whole stream,
            // which is read from position zero regardless of what the reader has consumed.
            byte[] deviceFileBytes = new byte[deviceFileReader.BaseStream.Length];
            deviceFileReader.BaseStream.Seek(0, SeekOrigin.Begin);
            deviceFileReader.BaseStream.Read(deviceFileBytes, 0, deviceFileBytes.Length);
            return deviceFileBytes;
        }


        private static string GetZippedXmlBlock(StreamReader deviceFileReader, int startOffset, int endOffset)
        {
            // Offsets are absolute byte positions in the stream with an exclusive end, so start
            // 100 and end 250 read 150 bytes.
            byte[] zippedXmlBlock = new byte[endOffset - startOffset];
            // Moves the underlying stream directly, bypassing the reader's buffer, so the blocks
            // can be read in any order.
            deviceFileReader.BaseStream.Position = startOffset;
            deviceFileReader.BaseStream.Read(zippedXmlBlock, 0, zippedXmlBlock.Length);
            byte[] unzippedXmlBlock = Compression.Compression.Decompress(zippedXmlBlock, Compression.CompressionTypes.GZip);
            // The decompressed bytes are decoded as text, with the reader's default UTF-8 decoding
            // and byte-order-mark detection.
            using (StreamReader xmlBlockReader = new StreamReader(new MemoryStream(unzippedXmlBlock)))
            {
                return xmlBlockReader.ReadToEnd();
            }
        }
    }
}
