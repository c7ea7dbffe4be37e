using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Workflow.Activities.Rules;

namespace Encore.BL.DeviceDefinition.Parser
{
    /// <summary>
    /// Parses rule conditions and statements for a type with the rules engine's own parser,
    /// which the engine keeps internal and is reached by reflection. RuleType's substitutions
    /// are applied to the text first, so an enum value may be written with its short type name.
    /// </summary>
    public class RuleParser
    {
        private readonly Dictionary<string, string> _substitutions;
        private readonly object _parser;
        private readonly MethodInfo _parseCondition;
        private readonly MethodInfo _parseStatementList;

        public RuleParser(Type type, Dictionary<string, string> substitutions)
        {
            _substitutions = substitutions;

            Type parserType = typeof(RuleSet).Assembly.GetType("System.Workflow.Activities.Rules.Parser", true);
            _parser = Activator.CreateInstance(parserType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                                               new object[] { new RuleValidation(type, null) }, null);
            _parseCondition = parserType.GetMethod("ParseCondition", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _parseStatementList = parserType.GetMethod("ParseStatementList", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public RuleCondition ParseCondition(string condition)
        {
            return (RuleCondition)Parse(_parseCondition, condition);
        }

        public List<RuleAction> ParseStatementList(string statements)
        {
            return (List<RuleAction>)Parse(_parseStatementList, statements);
        }

        private object Parse(MethodInfo parseMethod, string text)
        {
            foreach (KeyValuePair<string, string> substitution in _substitutions)
            {
                text = text.Replace(substitution.Key, substitution.Value);
            }

            try
            {
                return parseMethod.Invoke(_parser, new object[] { text });
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
