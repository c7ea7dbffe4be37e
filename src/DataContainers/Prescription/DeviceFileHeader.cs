namespace Encore.DataContainers.Prescription
{
    /// <summary>
    /// The header of an imported device file. Its first line is the version, which decides how
    /// the rest of the header reads.
    /// </summary>
    public class DeviceFileHeader
    {
        protected DeviceFileHeader(int version)
        {
            Version = version;
        }

        public int Version { get; }

        /// <summary>
        /// The header of the given version; a version that no header type knows gives a plain
        /// header that carries only the version.
        /// </summary>
        public static DeviceFileHeader DeviceFileHeaderFactory(int version)
        {
            switch (version)
            {
                case 1:
                    return new DeviceFileHeader_Ver1();
                default:
                    return new DeviceFileHeader(version);
            }
        }
    }

    /// <summary>
    /// Version 1: the device code, then the start and end byte offsets in the file of the
    /// gzipped device definition, serial number validation definition and translations.
    /// </summary>
    public class DeviceFileHeader_Ver1 : DeviceFileHeader
    {
        public DeviceFileHeader_Ver1()
            : base(1)
        {
        }

        public string DeviceCode { get; set; }

        public int DeviceDefinitionStartOffset { get; set; }

        public int DeviceDefinitionEndOffset { get; set; }

        public int SerialNumberValidationDefinitionStartOffset { get; set; }

        public int SerialNumberValidationDefinitionEndOffset { get; set; }

        public int TranslationsStartOffset { get; set; }

        public int TranslationsEndOffset { get; set; }
    }
}
