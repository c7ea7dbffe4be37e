using System;
using System.Collections.Generic;
using System.Linq;
using System.Workflow.Activities.Rules;
using Encore.BL.DeviceDefinition.Parser;
using Encore.DataContainers.Prescription;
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
        private readonly Dictionary<string, decimal> _values;

        public RxEncoder(Dictionary<string, decimal> values, int blockSize)
        {
            _values = values;
            Bytes = new byte[blockSize];
        }

        public byte[] Bytes { get; }

        public List<byte> Appended { get; } = new List<byte>();

        public decimal GetDecimalValue(string id)
        {
            return _values[id];
        }

        public int GetIntValue(string id)
        {
            return (int)_values[id];
        }

        public void EncodeByteValue(int value, int position, int size)
        {
            Bytes[position] = (byte)value;
        }

        public void EncodeFloatValue(float value, int position, int size, bool endianSwap)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (endianSwap)
            {
                Array.Reverse(bytes);
            }
            bytes.CopyTo(Bytes, position);
        }

        public void EncodeValueAppend(int rxId, int size, object value0, string type0, object value1, string type1, object value2, string type2, object value3, string type3, object value4, string type4)
        {
            Appended.Add((byte)rxId);
            Appended.AddRange(new[] { value0, value1, value2, value3, value4 }.Where(value => value != null).Select(Convert.ToByte));
        }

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
            Assert.Equal(new[] { "Pressure", "RampTime", "HumidityLevel", "MaskType", "CRC" },
                         modem.Blocks[1].Settings.Rules.OrderByDescending(rule => rule.Priority).Select(rule => rule.Name));

            byte[] pressure = BitConverter.GetBytes(10.5f);
            byte[] rx = pressure.Concat(new byte[] { 20, 3, 0, 0, 7, 2 }).ToArray();
            int crc = rx.Sum(b => b);
            List<byte[]> humidified = Encode(modem, 1);
            Assert.Equal(new byte[] { 1 }, humidified[0]);
            Assert.Equal(rx.Concat(new[] { (byte)crc, (byte)(crc >> 8) }), humidified[1]);

            rx[5] = 0;
            crc -= 3;
            Assert.Equal(rx.Concat(new[] { (byte)crc, (byte)(crc >> 8) }), Encode(modem, 0)[1]);
        }

        [Fact]
        public void The_parameter_overload_reads_the_prescription_or_a_configuration_parameters_encoding()
        {
            EncodingDefinition sdCard = DeviceDefinitionUtilities.GetEncodingDefinition(typeof(RxEncoder), "ZB300", "Standard", "CPAP", "None", "SDCard", "Prescription");
            Assert.Equal(new[] { "Pressure", "RampTime" }, sdCard.Blocks.Single().Settings.Rules.Select(rule => rule.Name));

            EncodingDefinition clock = DeviceDefinitionUtilities.GetEncodingDefinition(typeof(RxEncoder), "ZB300", "Standard", "CPAP", "None", "Modem", "Clock");
            Assert.Equal("Clock", clock.Blocks.Single().Id);
            Assert.Equal(new byte[] { 1 }, Encode(clock, 0).Single());

            EncoreNetException transport = Assert.Throws<EncoreNetException>(() => DeviceDefinitionUtilities.GetEncodingDefinition(typeof(RxEncoder), "ZB300", "Standard", "CPAP", "None", "USB"));
            Assert.StartsWith("Unable to find encoding definition for Transport Type USB", transport.Message);
            EncoreNetException parameter = Assert.Throws<EncoreNetException>(() => DeviceDefinitionUtilities.GetEncodingDefinition(typeof(RxEncoder), "ZB300", "Standard", "CPAP", "None", "Modem", "Alarm"));
            Assert.EndsWith("for configuration parameter Alarm.", parameter.Message);
        }
    }
}
