using System.Collections.Generic;
using System.Workflow.Activities.Rules;

namespace Encore.DataContainers.Prescription
{
    /// <summary>
    /// How the settings of a transport type and version are written, block by block.
    /// </summary>
    public class EncodingDefinition
    {
        public EncodingDefinition()
        {
            Blocks = new List<EncodingBlock>();
        }

        public List<EncodingBlock> Blocks { get; }
    }

    /// <summary>
    /// A block of an encoding: its rules, run in Priority order, write the block's bytes.
    /// </summary>
    public class EncodingBlock
    {
        public EncodingBlock()
        {
            Settings = new RuleSet();
        }

        public string Id { get; set; }

        public int BlockSize { get; set; }

        public int ExecutionOrder { get; set; }

        public string ContainerType { get; set; }

        public RuleSet Settings { get; }

        public void Add(Rule rule)
        {
            Settings.Rules.Add(rule);
        }
    }

    public class ConfigurationParamter
    {
        public string Name { get; set; }

        public string MajorVersion { get; set; }

        public string MinorVersion { get; set; }
    }

    public class CountryParameter
    {
        public string CountryCode { get; set; }

        public bool Supported { get; set; }
    }

    public enum DeviceCategory
    {
        UNKNOWN,
        SLEEP,
        VENT,
        Pump
    }
}
