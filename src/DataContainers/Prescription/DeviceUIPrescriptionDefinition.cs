/*
 * Describes a device's prescription screen as named groups of display settings, each setting with
 * its layout, limits and list options, plus the rule sets that validate and present them. Clone
 * works down the tree: the definition rebuilds its group dictionary from each group's Clone, each
 * group rebuilds its setting list from each setting's Clone, and each setting copies its option
 * list. A copy can therefore have settings, groups and options added, removed or changed without
 * touching the source. The objects held in object-typed properties such as CurrentValue, Min, Max
 * and the option values are shared between the copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Workflow.Activities.Rules;

namespace Encore.DataContainers.Prescription
{
    /// <summary>
    /// The prescription screen of one device/circuit type/mode/mode attribute: its groups of
    /// settings and its validation and presentation rules.
    /// </summary>
    public class DeviceUIPrescriptionDefinition
    {
        public DeviceUIPrescriptionDefinition()
        {
            DisplaySettingsGroups = new Dictionary<string, DeviceDisplaySettingGroup>();
            DeviceValidationRules = new RuleSet();
            DevicePresentetionRules = new RuleSet();
        }

        public DeviceCategory DeviceCategory { get; set; }

        public bool SupportsSingleModeRx { get; set; }

        public bool SupportsDualModeRx { get; set; }

        public bool SerialNumberRequired { get; set; }

        public bool SerialNumberAlwaysRequired { get; set; }

        public string SerialNumberType { get; set; }

        public bool SaveAble { get; set; }

        public Dictionary<string, DeviceDisplaySettingGroup> DisplaySettingsGroups { get; set; }

        public RuleSet DeviceValidationRules { get; set; }

        public RuleSet DevicePresentetionRules { get; set; }

        /// <summary>
        /// A deep copy: the groups, their settings and both rule sets are copied.
        /// </summary>
        public DeviceUIPrescriptionDefinition Clone()
        {
            // MemberwiseClone copies every field, flags and DeviceCategory included; the lines
            // after it replace the group dictionary and both rule sets, which would otherwise be
            // the same objects as in the source.
            DeviceUIPrescriptionDefinition clone = (DeviceUIPrescriptionDefinition)MemberwiseClone();
            // The new dictionary keeps the same keys but uses the default string comparer,
            // whatever comparer the source dictionary had; a null group or a null
            // DisplaySettingsGroups makes Clone throw NullReferenceException.
            clone.DisplaySettingsGroups = DisplaySettingsGroups.ToDictionary(group => group.Key, group => group.Value.Clone());
            clone.DeviceValidationRules = DeviceValidationRules.Clone();
            clone.DevicePresentetionRules = DevicePresentetionRules.Clone();
            return clone;
        }
    }

    public class DeviceDisplaySettingGroup
    {
        public DeviceDisplaySettingGroup()
        {
            // Starts empty, so a group that gets no settings still clones and enumerates without a
            // null check.
            DisplaySettings = new List<DeviceDisplaySetting>();
        }

        public string Id { get; set; }

        public int VOrder { get; set; }

        public int HOrder { get; set; }

        public int ColumnSpan { get; set; }

        public string OptionalFeatureRequired { get; set; }

        public bool ReportDisplayed { get; set; }

        public List<DeviceDisplaySetting> DisplaySettings { get; set; }

        public DeviceDisplaySettingGroup Clone()
        {
            DeviceDisplaySettingGroup clone = (DeviceDisplaySettingGroup)MemberwiseClone();
            // Settings are cloned in list order, so the copy keeps the source's DisplaySettings
            // order and its count.
            clone.DisplaySettings = DisplaySettings.Select(setting => setting.Clone()).ToList();
            return clone;
        }
    }

    public class DeviceDisplaySetting
    {
        public string Id { get; set; }

        public object CurrentValue { get; set; }

        public bool Enabled { get; set; }

        public bool Visible { get; set; }

        public int DisplaySequence { get; set; }

        public string ToolTipID { get; set; }

        public bool HasPresentationRules { get; set; }

        public bool Optional { get; set; }

        /// <summary>Range, List or Text.</summary>
        public string Type { get; set; }

        public Type ValueType { get; set; }

        public object Min { get; set; }

        public object Max { get; set; }

        public object Increment { get; set; }

        /// <summary>The options of a List setting; null until one is added.</summary>
        public List<KeyValuePair<string, object>> Values { get; private set; }

        public bool Changed { get; set; }

        public void AddValue(KeyValuePair<string, object> value)
        {
            // Values is created only on the first AddValue, so a setting that never gets an option
            // keeps Values null and readers must check for null, not only for an empty list.
            if (Values == null)
            {
                Values = new List<KeyValuePair<string, object>>();
            }
            Values.Add(value);
        }

        public void ClearValues()
        {
            // After a clear, a setting that had options holds an empty list, while one that never
            // had options still holds null.
            if (Values != null)
            {
                Values.Clear();
            }
        }

        public DeviceDisplaySetting Clone()
        {
            DeviceDisplaySetting clone = (DeviceDisplaySetting)MemberwiseClone();
            // The copy gets its own list, so adding or clearing options on either side does not
            // affect the other; the pairs in it point to the same value objects, and a null Values
            // stays null in the copy.
            if (Values != null)
            {
                clone.Values = new List<KeyValuePair<string, object>>(Values);
            }
            return clone;
        }
    }
}
