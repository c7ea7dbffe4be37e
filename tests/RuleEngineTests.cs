/*
 * Builds workflow rules from text, loads them into a DeviceDefinitionBO over an in-memory group of
 * three settings, and checks what running them leaves in those settings. NewRule parses every
 * condition and action list with one shared parser bound to DeviceDefinitionBO. Prescription
 * builds a fresh definition for each test, so no test sees another's values. The last test drives
 * RuleType directly on the small Therapy model declared at the end.
 */
using System.Linq;
using System.Workflow.Activities.Rules;
using Encore.BL.DeviceDefinition.Parser;
using Encore.DataContainers.Prescription;
using Xunit;

namespace Encore.Tests
{
    /// <summary>
    /// Rules built by RuleParser and run through DeviceDefinitionBO over in-memory settings, and
    /// RuleType's utilities.
    /// </summary>
    public class RuleEngineTests
    {
        /// <summary>
        /// Static, so the reflection over DeviceDefinitionBO runs once and every test parses
        /// against the same type.
        /// </summary>
        private static readonly RuleType s_boType = new RuleType(typeof(DeviceDefinitionBO));
        /// <summary>
        /// The parser is handed s_boType's substitutions; the enum test shows a short enum type
        /// name resolving through them.
        /// </summary>
        private static readonly RuleParser s_parser = new RuleParser(s_boType.Type, s_boType.ParseSubstitutions);

        /// <summary>
        /// An empty otherwise parses to an empty action list, as the statement test asserts. The
        /// trigger is stored in Description, and the trigger test shows such a rule running only
        /// when that setting changes.
        /// </summary>
        private static Rule NewRule(string name, string condition, string then, string otherwise = "", int priority = 0, string trigger = null)
        {
            return new Rule(name, s_parser.ParseCondition(condition), s_parser.ParseStatementList(then), s_parser.ParseStatementList(otherwise))
            {
                Priority = priority,
                Description = trigger
            };
        }

        private static DeviceDefinitionBO Prescription(params Rule[] rules)
        {
            // Three settings of different value types, all enabled and visible, so a test can flip
            // one flag or value and see the change. Rules address them as Id.Property, such as
            // Humidity.Visible.
            DeviceDisplaySettingGroup group = new DeviceDisplaySettingGroup { Id = "Main" };
            group.DisplaySettings.Add(new DeviceDisplaySetting { Id = "Pressure", CurrentValue = 10m, ValueType = typeof(decimal), Enabled = true, Visible = true });
            group.DisplaySettings.Add(new DeviceDisplaySetting { Id = "Mask", CurrentValue = "Nasal", ValueType = typeof(string), Enabled = true, Visible = true });
            group.DisplaySettings.Add(new DeviceDisplaySetting { Id = "Humidity", CurrentValue = 2, ValueType = typeof(int), Enabled = true, Visible = true });
            // VENT is the category the enum test compares against, so its condition is true.
            DeviceUIPrescriptionDefinition definition = new DeviceUIPrescriptionDefinition { DeviceCategory = DeviceCategory.VENT };
            definition.DisplaySettingsGroups.Add(group.Id, group);
            foreach (Rule rule in rules)
            {
                definition.DevicePresentetionRules.Rules.Add(rule);
            }
            return new DeviceDefinitionBO(definition);
        }

        [Fact]
        public void An_enum_value_written_with_its_short_type_name_resolves()
        {
            // The condition holds because Prescription sets the category to VENT. The then action
            // running is the only way Humidity.Visible becomes false.
            DeviceDefinitionBO prescription = Prescription(
                NewRule("Vent", "DeviceDefinition.DeviceCategory == DeviceCategory.VENT", "SetBooleanValue(\"Humidity.Visible\", false)"));

            prescription.RunPresentationRules(true);

            Assert.False(prescription.GetBooleanValue("Humidity.Visible"));
        }

        [Fact]
        public void A_params_call_picks_the_then_or_the_else_actions()
        {
            DeviceDefinitionBO prescription = Prescription(
                NewRule("KnownMask", "Contains(GetStringValue(\"Mask.CurrentValue\"), \"Nasal\", \"FullFace\")",
                        "SetBooleanValue(\"Humidity.Enabled\", true)", "SetBooleanValue(\"Humidity.Enabled\", false)"));

            // Pillows is not among the listed masks, so Contains is false and the else action
            // disables Humidity. FullFace then matches, and the then action enables it again.
            prescription.DisplaySettings.Single(setting => setting.Id == "Mask").CurrentValue = "Pillows";
            prescription.RunPresentationRules(true);
            Assert.False(prescription.GetBooleanValue("Humidity.Enabled"));

            prescription.DisplaySettings.Single(setting => setting.Id == "Mask").CurrentValue = "FullFace";
            prescription.RunPresentationRules(true);
            Assert.True(prescription.GetBooleanValue("Humidity.Enabled"));
        }

        [Fact]
        public void Rules_run_highest_priority_first_and_equal_priorities_by_name()
        {
            // Both rules fire and write the same setting, so the value that stays is the last one
            // written. B, priority 2, sets 6 first, then A, priority 1, overwrites it with 5.
            DeviceDefinitionBO byPriority = Prescription(
                NewRule("A", "true", "SetDecimalValue(\"Pressure.CurrentValue\", 5)", priority: 1),
                NewRule("B", "true", "SetDecimalValue(\"Pressure.CurrentValue\", 6)", priority: 2));
            byPriority.RunPresentationRules(true);
            Assert.Equal(5m, byPriority.GetDecimalValue("Pressure.CurrentValue"));

            // With equal default priority, C runs before D, so D's 8 is the value that stays.
            DeviceDefinitionBO byName = Prescription(
                NewRule("D", "true", "SetDecimalValue(\"Pressure.CurrentValue\", 8)"),
                NewRule("C", "true", "SetDecimalValue(\"Pressure.CurrentValue\", 7)"));
            byName.RunPresentationRules(true);
            Assert.Equal(8m, byName.GetDecimalValue("Pressure.CurrentValue"));
        }

        [Fact]
        public void Statements_follow_each_other_separated_by_white_space_or_semicolons()
        {
            // The statements are split by a space and by a semicolon, and the last carries an
            // explicit this. prefix. The parsed second statement prints with this. added.
            Rule rule = NewRule("All", "true",
                "SetDecimalValue(\"Pressure.CurrentValue\", 6.5M) SetBooleanValue(\"Pressure.Visible\", False);this.SetIntegerValue(\"Humidity.CurrentValue\", 4)");
            DeviceDefinitionBO prescription = Prescription(rule);

            prescription.RunPresentationRules(true);

            Assert.Equal(3, rule.ThenActions.Count);
            Assert.Empty(rule.ElseActions);
            Assert.Equal("this.SetBooleanValue(\"Pressure.Visible\", False)", rule.ThenActions[1].ToString());
            Assert.Equal(6.5m, prescription.GetDecimalValue("Pressure.CurrentValue"));
            Assert.False(prescription.GetBooleanValue("Pressure.Visible"));
            Assert.Equal(4, prescription.GetIntegerValue("Humidity.CurrentValue"));
        }

        [Fact]
        public void A_setting_change_runs_only_the_rules_its_name_triggers()
        {
            DeviceDefinitionBO prescription = Prescription(
                NewRule("OnPressure", "true", "SetBooleanValue(\"Mask.Visible\", false)", trigger: "Pressure.CurrentValue"),
                NewRule("OnHumidity", "true", "SetBooleanValue(\"Mask.Enabled\", false)", trigger: "Humidity.CurrentValue"));

            // Changing Pressure runs OnPressure, which hides Mask. OnHumidity does not run, so
            // Mask stays enabled.
            prescription.SetDecimalValue("Pressure.CurrentValue", 12);

            Assert.False(prescription.GetBooleanValue("Mask.Visible"));
            Assert.True(prescription.GetBooleanValue("Mask.Enabled"));

            // The name is padded and lower case yet still matches the Humidity.CurrentValue
            // trigger, so matching ignores surrounding space and case.
            prescription.ProcessSettingChanged(" humidity.currentvalue ");
            Assert.False(prescription.GetBooleanValue("Mask.Enabled"));
        }

        [Fact]
        public void A_rule_parsed_for_another_type_is_refused()
        {
            // Therapy has a Pressure property, so these parse against it. The rule then fails
            // validation when run on DeviceDefinitionBO.
            RuleType otherType = new RuleType(typeof(Therapy));
            RuleParser otherParser = new RuleParser(otherType.Type, otherType.ParseSubstitutions);
            Rule foreign = new Rule("Foreign", otherParser.ParseCondition("Pressure > 4"), otherParser.ParseStatementList("Pressure = 5"));
            DeviceDefinitionBO prescription = Prescription(foreign);

            Assert.Throws<RuleSetValidationException>(() => prescription.RunPresentationRules(true));
            // An unknown member fails when the text is parsed, before any rule runs.
            Assert.ThrowsAny<System.Exception>(() => s_parser.ParseCondition("NoSuchMember(1) > 0"));
        }

        [Fact]
        public void RuleType_flattens_properties_and_sets_gets_and_runs_rules_on_an_instance()
        {
            RuleType ruleType = new RuleType(typeof(Therapy));
            // The nested Humidifier contributes its Level as one dotted entry instead of itself.
            // The entry's index is what SetPropertyValue and GetPropertyValue take: 0 is
            // Humidifier.Level and 2 is Units.
            Assert.Equal(new[] { "Humidifier.Level", "Pressure", "Units" }, ruleType.Properties.Select(property => property.FullName));
            // Maps the short enum prefix to its full name, which is how Units.HPa in the condition
            // below resolves.
            Assert.Equal(typeof(Units).FullName + ".", ruleType.ParseSubstitutions["Units."]);

            RuleObject therapy = ruleType.CreateObjectInstance();
            // The nested Humidifier is already created, so setting Humidifier.Level does not meet
            // a null.
            Assert.NotNull(((Therapy)therapy.Instance).Humidifier);
            // Values are given as text and converted to the property's type: "3" becomes the int
            // 3, and "HPa" becomes the enum member.
            ruleType.SetPropertyValue(therapy, 0, "3");
            ruleType.SetPropertyValue(therapy, 2, "HPa");
            Assert.Equal(3, ruleType.GetPropertyValue(therapy, 0));
            Assert.Equal(Units.HPa, ruleType.GetPropertyValue(therapy, 2));

            RuleParser parser = new RuleParser(ruleType.Type, ruleType.ParseSubstitutions);
            RuleSet rules = new RuleSet();
            // Units is HPa, so the action runs, and 3 times 2.5 gives a Pressure of 7.5.
            rules.Rules.Add(new Rule("HPa", parser.ParseCondition("Units == Units.HPa"), parser.ParseStatementList("Pressure = Humidifier.Level * 2.5M")));
            ruleType.ExecuteRuleSet(therapy, rules);

            Assert.Equal(7.5m, ((Therapy)therapy.Instance).Pressure);
        }
    }

    /// <summary>
    /// Together with Humidifier and Therapy, a minimal model for the RuleType test: one nested
    /// object, a decimal and an enum.
    /// </summary>
    public enum Units
    {
        CmH2O,
        HPa
    }

    public class Humidifier
    {
        public int Level { get; set; }
    }

    public class Therapy
    {
        public Humidifier Humidifier { get; set; }

        public decimal Pressure { get; set; }

        public Units Units { get; set; }
    }
}
