-- The tables of the Encore database (SQLite, standing in for the product's SQL Server database).

-- Imported devices; Definition is the device definition XML, encrypted and Base64 encoded.
CREATE TABLE Device (
    DeviceID INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceCode TEXT NOT NULL UNIQUE,
    Name TEXT NOT NULL,
    Description TEXT,
    Definition TEXT NOT NULL,
    Category TEXT NOT NULL,
    SupportsMixedRx INTEGER NOT NULL,
    CompanyID INTEGER NOT NULL,
    CreatedBy TEXT NOT NULL
);

-- The device files as they were imported.
CREATE TABLE ImportedDevice (
    ImportedDeviceID INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceID INTEGER NOT NULL REFERENCES Device (DeviceID),
    DeviceCode TEXT NOT NULL,
    CompanyID INTEGER NOT NULL,
    DeviceFile BLOB NOT NULL,
    ImportedBy TEXT NOT NULL,
    ImportedOn TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE DeviceModel (
    DeviceID INTEGER NOT NULL REFERENCES Device (DeviceID),
    UnitModelNumber TEXT NOT NULL,
    CreatedBy TEXT NOT NULL
);

-- The transport types a device supports.
CREATE TABLE DeviceSupport (
    DeviceID INTEGER NOT NULL REFERENCES Device (DeviceID),
    TransportType TEXT NOT NULL
);

CREATE TABLE DeviceMode (
    DeviceCode TEXT NOT NULL,
    Mode TEXT NOT NULL,
    ModeAttribute TEXT NOT NULL,
    CreatedBy TEXT NOT NULL,
    PRIMARY KEY (DeviceCode, Mode, ModeAttribute)
);

-- The reference documents, encrypted and Base64 encoded like the device definitions.
CREATE TABLE SerialNumberValidationDefinition (
    SerialNumberType TEXT PRIMARY KEY,
    Definition TEXT NOT NULL
);

CREATE TABLE XmlSchema (
    Name TEXT PRIMARY KEY,
    Definition TEXT NOT NULL
);

CREATE TABLE PrescriptionTranslation (
    TranslationID INTEGER PRIMARY KEY CHECK (TranslationID = 1),
    Definition TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL
);

CREATE TABLE EncodingDefinition (
    TransportType TEXT NOT NULL,
    MajorVersion TEXT NOT NULL,
    MinorVersion TEXT NOT NULL,
    Definition TEXT NOT NULL,
    PRIMARY KEY (TransportType, MajorVersion, MinorVersion)
);

-- The optional-feature groups that this installation supports.
CREATE TABLE SupportedGroup (
    Name TEXT PRIMARY KEY
);

-- What is known of the devices that patients use.
CREATE TABLE DeviceStatus (
    SerialNumber TEXT PRIMARY KEY,
    DeviceFirmwareVersion TEXT,
    TotalAutoIQTrialDays INTEGER
);

CREATE TABLE PatientDevice (
    PatientID INTEGER NOT NULL,
    DeviceCode TEXT NOT NULL,
    Firmware TEXT NOT NULL,
    PRIMARY KEY (PatientID, DeviceCode)
);

CREATE TABLE PatientDeviceCapability (
    PatientID INTEGER NOT NULL,
    DeviceCode TEXT NOT NULL,
    FeatureID TEXT NOT NULL,
    IsSet INTEGER NOT NULL,
    PRIMARY KEY (PatientID, DeviceCode, FeatureID)
);

-- Settings that companies store; Level is an EntityHierarchyLevel name.
CREATE TABLE EntitySetting (
    CompanyID INTEGER NOT NULL,
    Name TEXT NOT NULL,
    Level TEXT NOT NULL,
    Value TEXT NOT NULL,
    PRIMARY KEY (CompanyID, Name, Level)
);

CREATE TABLE AuditLog (
    AuditID INTEGER PRIMARY KEY AUTOINCREMENT,
    UserAction TEXT NOT NULL,
    CompanyID INTEGER NOT NULL,
    UserID INTEGER NOT NULL,
    PatientID INTEGER NOT NULL,
    ObjectID INTEGER NOT NULL,
    Detail TEXT,
    LoggedOn TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);
