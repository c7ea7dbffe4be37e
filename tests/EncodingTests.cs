/*
 * Tests that read encoding definitions, whose rule sets write prescription settings into byte
 * blocks, and check the resulting bytes. RxEncoder is the object the rules run against: it looks
 * values up by setting id, writes them at fixed positions, and appends extra values and a
 * checksum. Encode runs each block's rules in execution order on a fresh encoder and returns each
 * block's bytes followed by what was appended. Other tests store their own encrypted encoding
 * documents through AddEncoding to check how Include elements merge blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Workflow.Activities.Rules;
using Encore.BL.DeviceDefinition.Parser;
using Encore.DataContainers.Prescription;
using Encore.Encryption;
using Encore.Exception;
using Xunit;

namespace Encore.Tests
{
    /// <summary>
    /// A caller's type for encoding rules: it writes setting values into a block's bytes and
    /// appends values and a checksum after them.
    /// </summary>
    public class RxEncoder
    {
        /// <summary>
        /// Setting values by id, shared by every block encoded from the same call to Encode.
        /// </summary>
        private readonly Dictionary<string, decimal> _values;

        public RxEncoder(Dictionary<string, decimal> values, int blockSize)
        {
            _values = values;
            Bytes = new byte[blockSize];
        }

        public byte[] Bytes { get; }

        public List<byte> Appended { get; } = new List<byte>();

        /// <summary>
        /// Looks a value up by setting id; an id that has no value throws KeyNotFoundException.
        /// </summary>
        public decimal GetDecimalValue(string id)
        {
            return _values[id];
        }

        /// <summary>
        /// The cast truncates toward zero, so 10.5 would be read as 10.
        /// </summary>
        public int GetIntValue(string id)
        {
            return (int)_values[id];
        }

        public void EncodeByteValue(int value, int position, int size)
        {
            // Writes only the low byte of the value at the given position; size is not used.
            Bytes[position] = (byte)value;
        }

        /// <summary>
        /// BitConverter gives the machine's byte order; endianSwap reverses all four bytes before
        /// they are copied to the given position.
        /// </summary>
        public void EncodeFloatValue(float value, int position, int size, bool endianSwap)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (endianSwap)
            {
                Array.Reverse(bytes);
            }
            bytes.CopyTo(Bytes, position);
        }

        /// <summary>
        /// Appends the rx id as one byte, then each non-null value converted to a byte; the type
        /// names are not used.
        /// </summary>
        public void EncodeValueAppend(int rxId, int size, object value0, string type0, object value1, string type1, object value2, string type2, object value3, string type3, object value4, string type4)
        {
            Appended.Add((byte)rxId);
            Appended.AddRange(new[] { value0, value1, value2, value3, value4 }.Where(value => value != null).Select(Convert.ToByte));
        }

        /// <summary>
        /// The checksum is the seed plus every byte in the block and every byte appended so far,
        /// written low byte first. With size 2 and a sum of 499 (0x01F3), it appends 0xF3 and then
        /// 0x01.
        /// </summary>
        public void EncodeCRCAppend(int seed, int size)
        {
            int sum = seed + Bytes.Sum(b => b) + Appended.Sum(b => b);
            for (int index = 0; index < size; index++)
            {
                Appended.Add((byte)(sum >> (8 * index)));
            }
        }
    }

    [Collection("Database")]
    public class EncodingTests
    {
        /// <summary>
        /// Every block gets a new encoder sized to its BlockSize, so bytes never carry over between
        /// blocks. Blocks run in ExecutionOrder, not list order.
        /// </summary>
        private static List<byte[]> Encode(EncodingDefinition definition, decimal humidifier)
        {
            Dictionary<string, decimal> values = new Dictionary<string, decimal>
            {
                { "Pressure", 10.5m }, { "RampTime", 20 }, { "Humidifier", humidifier }, { "HumidityLevel", 3 }, { "MaskType", 2 }, { "Hours24", 1 }
            };
            List<byte[]> blocks = new List<byte[]>();
            foreach (EncodingBlock block in definition.Blocks.OrderBy(block => block.ExecutionOrder))
            {
                RxEncoder encoder = new RxEncoder(values, block.BlockSize);
                // Validating against RxEncoder lets the rule expressions resolve the encoder's
                // methods such as GetIntValue and EncodeByteValue.
                block.Settings.Execute(new RuleExecution(new RuleValidation(typeof(RxEncoder), null), encoder));
                blocks.Add(encoder.Bytes.Concat(encoder.Appended).ToArray());
            }
            return blocks;
        }

        [Fact]
        public void A_prescription_encoding_merges_its_include_keeps_document_order_and_writes_the_expected_bytes()
        {
            EncodingDefinition modem = DeviceDefinitionUtilities.GetEncodingDefinition(typeof(RxEncoder), "ZB300", "Standard", "CPAP", "None", "Modem");

            Assert.Equal(new[] { "Header", "Rx" }, modem.Blocks.Select(block => block.Id));
            // Priorities descend in document order, so sorting by them gives the order the
            // settings appear in the file, with the CRC last.
            Assert.Equal(new[] { "Pressure", "RampTime", "HumidityLevel", "MaskType", "CRC" },
                         modem.Blocks[1].Settings.Rules.OrderByDescending(rule => rule.Priority).Select(rule => rule.Name));

            byte[] pressure = BitConverter.GetBytes(10.5f);
            // The expected Rx block is the float 10.5 in native byte order, then 20 for RampTime
            // and 3 for HumidityLevel, then the remaining bytes the definition writes.
            byte[] rx = pressure.Concat(new byte[] { 20, 3, 0, 0, 7, 2 }).ToArray();
            // The checksum rule adds up the block bytes and nothing else, so the expected checksum
            // is their plain sum, written as a low byte and then a high byte.
            int crc = rx.Sum(b => b);
            List<byte[]> humidified = Encode(modem, 1);
            Assert.Equal(new byte[] { 1 }, humidified[0]);
            Assert.Equal(rx.Concat(new[] { (byte)crc, (byte)(crc >> 8) }), humidified[1]);

            // With the humidifier off, HumidityLevel is not written, so byte 5 stays 0 and the
            // checksum drops by the 3 it held.
            rx[5] = 0;
            crc -= 3;
            Assert.Equal(rx.Concat(new[] { (byte)crc, (byte)(crc >> 8) }), Encode(modem, 0)[1]);
        }

        /// <summary>
        /// Stores an encoding document of version 1.0, encrypted as the database holds them.
        /// </summary>
        private static void AddEncoding(string transportType, string blocks)
        {
            // Single quotes in the attributes, and transportType is inserted into the XML as it
            // stands.
            string document = "<Encodings><Encoding TransportType='" + transportType + "' MajorVersion='1' MinorVersion='0'>" + blocks + "</Encoding></Encodings>";
            Encryptor encryptor = new Encryptor(EncryptionAlgorithm.Aes) { IV = new byte[8] };
            // The encrypted document is stored as Base64 under the transport type with version
            // 1.0, which is the version the Include elements ask for.
            SampleDevices.Sql("INSERT INTO EncodingDefinition (TransportType, MajorVersion, MinorVersion, Definition) VALUES (@p0, '1', '0', @p1)",
                              transportType, Convert.ToBase64String(encryptor.Encrypt(Encoding.UTF8.GetBytes(document), new byte[8])));
        }

        [Fact]
        public void Included_blocks_join_the_including_block_which_keeps_its_own_size_order_and_container_type()
        {
            // USBMask's Therapy block has its own size, order and container type, which the merge
            // must ignore in favour of the including block.
            AddEncoding("USBMask", "<Block Id='Therapy' BlockSize='10' ExecutionOrder='5' ContainerType='Prescription'>"
                                 + "<Setting Id='MaskType' PositionInBlock='8' ByteSize='1' ValueType='byte' ConvertFrom='int' /></Block>");
            AddEncoding("USBBase", "<Block Id='Therapy' BlockSize='12' ExecutionOrder='2' ContainerType='Prescription'>"
                                 + "<Setting Id='RampTime' PositionInBlock='0' ByteSize='1' ValueType='byte' ConvertFrom='int' /></Block>"
                                 + "<Block Id='Comfort' BlockSize='1' ExecutionOrder='2' ContainerType='Prescription'>"
                                 + "<Setting Id='HumidityLevel' PositionInBlock='0' ByteSize='1' ValueType='byte' ConvertFrom='int' /></Block>");
            // USB includes both documents in its Therapy block. FormatVersion has no source value
            // and always writes its Then value, 9.
            AddEncoding("USB", "<Block Id='Envelope' BlockSize='1' ExecutionOrder='1' ContainerType='UsbPrescription'>"
                             + "<Setting Id='FormatVersion' PositionInBlock='0' ByteSize='1' ValueType='byte' Then='9' /></Block>"
                             + "<Block Id='Therapy' BlockSize='16' ExecutionOrder='3' ContainerType='UsbPrescription'>"
                             + "<Include TransportType='USBBase' MajorVersion='1' MinorVersion='0' /><Include TransportType='USBMask' MajorVersion='1' MinorVersion='0' />"
                             + "<Setting Id='Pressure' PositionInBlock='12' ByteSize='4' ValueType='float' ConvertFrom='single' /></Block>");

            // The encoding is found by transport type from the rows inserted above.
            EncodingDefinition usb = DeviceDefinitionUtilities.GetEncodingDefinition(typeof(RxEncoder), "ASV1", "Standard", "ASV", "AutoEPAP", "USB");

            // The Comfort block of an included document comes in as a block of its own with its
            // own attributes. Only same-id Therapy blocks merge, into the including block's size
            // 16, order 3 and container type.
            Assert.Equal(new[] { "Envelope 1 1 UsbPrescription", "Comfort 1 2 Prescription", "Therapy 16 3 UsbPrescription" },
                         usb.Blocks.Select(block => $"{block.Id} {block.BlockSize} {block.ExecutionOrder} {block.ContainerType}"));
            List<Rule> therapyRules = usb.Blocks[2].Settings.Rules.ToList();
            // Included settings come first, in Include order, then the block's own; priorities are
            // renumbered to descend in that order.
            Assert.Equal(new[] { "RampTime", "MaskType", "Pressure" }, therapyRules.Select(rule => rule.Name));
            Assert.Equal(therapyRules.OrderByDescending(rule => rule.Priority), therapyRules);

            byte[] therapy = new byte[16];
            // RampTime 20 at position 0 and MaskType 2 at position 8 come from the includes;
            // Pressure's float fills bytes 12 to 15.
            therapy[0] = 20;
            therapy[8] = 2;
            BitConverter.GetBytes(10.5f).CopyTo(therapy, 12);
            Assert.Equal(new[] { new byte[] { 9 }, new byte[] { 3 }, therapy }, Encode(usb, 1));
        }

        [Fact]
        public void The_parameter_overload_reads_the_prescription_or_a_configuration_parameters_encoding()
        {
            // The extra argument "Prescription" selects the prescription encoding itself: one
            // block with Pressure and RampTime.
            EncodingDefinition sdCard = DeviceDefinitionUtilities.GetEncodingDefinition(typeof(RxEncoder), "ZB300", "Standard", "CPAP", "None", "SDCard", "Prescription");
            Assert.Equal(new[] { "Pressure", "RampTime" }, sdCard.Blocks.Single().Settings.Rules.Select(rule => rule.Name));

            // Any other parameter name selects that configuration parameter's own encoding, here
            // the single Clock block.
            EncodingDefinition clock = DeviceDefinitionUtilities.GetEncodingDefinition(typeof(RxEncoder), "ZB300", "Standard", "CPAP", "None", "Modem", "Clock");
            Assert.Equal("Clock", clock.Blocks.Single().Id);
            Assert.Equal(new byte[] { 1 }, Encode(clock, 0).Single());

            // ZB300 supports only SDCard and Modem, so asking it for USB fails whatever USB rows
            // are stored.
            EncoreNetException transport = Assert.Throws<EncoreNetException>(() => DeviceDefinitionUtilities.GetEncodingDefinition(typeof(RxEncoder), "ZB300", "Standard", "CPAP", "None", "USB"));
            Assert.StartsWith("Unable to find encoding definition for Transport Type USB", transport.Message);
            EncoreNetException parameter = Assert.Throws<EncoreNetException>(() => DeviceDefinitionUtilities.GetEncodingDefinition(typeof(RxEncoder), "ZB300", "Standard", "CPAP", "None", "Modem", "Alarm"));
            Assert.EndsWith("for configuration parameter Alarm.", parameter.Message);
        }
    }
}
