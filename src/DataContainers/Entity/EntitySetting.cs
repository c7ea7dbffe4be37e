using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Encore.DataContainers.Entity
{
    /// <summary>
    /// The level at which a setting's value is stored: for the whole system, or for one company.
    /// </summary>
    public enum EntityHierarchyLevel
    {
        SystemEntity,
        CompanyEntity
    }

    public static class EntitySettingDefinition
    {
        /// <summary>
        /// A named setting that companies can store a value for.
        /// </summary>
        public class SettingDefinition
        {
            public SettingDefinition(string name, Type valueType)
            {
                Name = name;
                ValueType = valueType;
            }

            public string Name { get; }

            public Type ValueType { get; }
        }
    }

    public static class EntitySettingDefinitions
    {
        /// <summary>Whether every device of the company needs a serial number.</summary>
        public static readonly EntitySettingDefinition.SettingDefinition PCMDeviceSNRequired =
            new EntitySettingDefinition.SettingDefinition("PCMDeviceSNRequired", typeof(bool));
    }

    /// <summary>
    /// A stored value of a setting, and the level it was stored at.
    /// </summary>
    public class EntitySetting
    {
        public EntitySetting(EntitySettingDefinition.SettingDefinition definition, EntityHierarchyLevel level, string value)
        {
            Definition = definition;
            Level = level;
            Value = value;
        }

        public EntitySettingDefinition.SettingDefinition Definition { get; }

        public EntityHierarchyLevel Level { get; }

        public string Value { get; }

        public T GetValue<T>()
        {
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(Value);
        }
    }

    public class EntitySettings : List<EntitySetting>
    {
    }
}
