// Stand-in for System.Workflow.Activities.Rules, the .NET Framework rules engine (Windows
// only, not served by any registry). Only the members that the project calls are here.
// Parsing and evaluation are handed to DynamicExpresso: the rule's object is the parameter
// "this", so its members are used with or without "this."; keywords are case-insensitive.
// RuleSet.Execute runs the active rules once each, highest Priority first and equal
// priorities by Name. There is no forward chaining: a rule is not run again when an action
// changes a value that another rule read.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Workflow.ComponentModel.Compiler;
using DynamicExpresso;

namespace System.Workflow.Activities.Rules
{
    public class RuleSet
    {
        public ICollection<Rule> Rules { get; } = new List<Rule>();

        public RuleSet Clone()
        {
            RuleSet clone = new RuleSet();
            foreach (Rule rule in Rules)
            {
                clone.Rules.Add(rule.Clone());
            }
            return clone;
        }

        public void Execute(RuleExecution ruleExecution)
        {
            List<Rule> active = Rules.Where(rule => rule.Active)
                                     .OrderByDescending(rule => rule.Priority)
                                     .ThenBy(rule => rule.Name, StringComparer.Ordinal)
                                     .ToList();

            foreach (Rule rule in active)
            {
                Type parsedFor = rule.Condition.ThisType;
                if (!parsedFor.IsInstanceOfType(ruleExecution.ThisObject))
                {
                    ruleExecution.Validation.Errors.Add(new ValidationError(
                        string.Format("Rule \"{0}\" was parsed for type {1}, which the object of type {2} is not.",
                                      rule.Name, parsedFor, ruleExecution.ThisObject.GetType()),
                        ValidationError.TypeMismatch, rule.Name));
                }
            }

            if (ruleExecution.Validation.Errors.Count > 0)
            {
                throw new RuleSetValidationException("The rule set is not valid for the object it runs against.", ruleExecution.Validation.Errors);
            }

            foreach (Rule rule in active)
            {
                IList<RuleAction> actions = rule.Condition.Evaluate(ruleExecution.ThisObject) ? rule.ThenActions : rule.ElseActions;
                foreach (RuleAction action in actions)
                {
                    action.Execute(ruleExecution.ThisObject);
                }
            }
        }
    }

    public class Rule
    {
        public Rule(string name, RuleCondition condition, IList<RuleAction> thenActions)
            : this(name, condition, thenActions, new List<RuleAction>())
        {
        }

        public Rule(string name, RuleCondition condition, IList<RuleAction> thenActions, IList<RuleAction> elseActions)
        {
            Name = name;
            Condition = condition;
            ThenActions = thenActions;
            ElseActions = elseActions;
            Active = true;
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public int Priority { get; set; }

        public bool Active { get; set; }

        public RuleCondition Condition { get; }

        public IList<RuleAction> ThenActions { get; }

        public IList<RuleAction> ElseActions { get; }

        public Rule Clone()
        {
            // The copy shares the condition and action objects with this rule in this stub, while
            // the engine's Rule.Clone also clones the condition and each action.
            return new Rule(Name, Condition, new List<RuleAction>(ThenActions), new List<RuleAction>(ElseActions))
            {
                Description = Description,
                Priority = Priority,
                Active = Active
            };
        }
    }

    public class RuleCondition
    {
        private readonly Lambda _lambda;

        internal RuleCondition(Lambda lambda, Type thisType)
        {
            _lambda = lambda;
            ThisType = thisType;
        }

        internal Type ThisType { get; }

        internal bool Evaluate(object thisObject)
        {
            return (bool)_lambda.Invoke(thisObject);
        }
    }

    public class RuleAction
    {
        private readonly Lambda _lambda;

        internal RuleAction(Lambda lambda)
        {
            _lambda = lambda;
        }

        internal void Execute(object thisObject)
        {
            _lambda.Invoke(thisObject);
        }

        /// <summary>
        /// The statement as text, with "this." before the members of the rule's object, e.g.
        /// this.SetBooleanValue("Humidity.Enabled", False).
        /// </summary>
        public override string ToString()
        {
            return _lambda.Expression.ToString();
        }
    }

    public class RuleExecution
    {
        public RuleExecution(RuleValidation validation, object thisObject)
        {
            Validation = validation;
            ThisObject = thisObject;
        }

        public RuleValidation Validation { get; }

        public object ThisObject { get; }
    }

    public class RuleValidation
    {
        /// <summary>
        /// This stub ignores the type provider argument; in the engine, the type provider is used
        /// to resolve the types that rule text names.
        /// </summary>
        public RuleValidation(Type thisType, object typeProvider)
        {
            ThisType = thisType;
        }

        public Type ThisType { get; }

        public IList<ValidationError> Errors { get; } = new List<ValidationError>();
    }

    public class RuleSetValidationException : Exception
    {
        /// <summary>
        /// In this stub the errors are only joined into the message, whereas the engine's
        /// RuleSetValidationException also keeps them in its Errors property.
        /// </summary>
        public RuleSetValidationException(string message, IList<ValidationError> errors)
            : base(message + " " + string.Join(" ", errors.Select(error => error.ErrorText)))
        {
        }
    }

    /// <summary>
    /// The engine's internal parser: conditions and statement lists written against the
    /// validation's type.
    /// </summary>
    internal class Parser
    {
        private static readonly Regex s_dottedName = new Regex(@"(?<![\w.])[A-Za-z_]\w*(\.[A-Za-z_]\w*)+");
        private static readonly string[] s_wordsBeforeOperand = { "new", "typeof", "is", "as" };

        private readonly Interpreter _interpreter = new Interpreter(InterpreterOptions.Default | InterpreterOptions.CaseInsensitive);
        private readonly Parameter _this;
        private readonly Type _thisType;

        public Parser(RuleValidation validation)
        {
            _thisType = validation.ThisType;
            _this = new Parameter("this", _thisType);
        }

        public RuleCondition ParseCondition(string condition)
        {
            return new RuleCondition(_interpreter.Parse(ReferenceFullTypeNames(condition), typeof(bool), _this), _thisType);
        }

        public List<RuleAction> ParseStatementList(string statements)
        {
            return SplitStatements(statements)
                .Select(statement => new RuleAction(_interpreter.Parse(ReferenceFullTypeNames(statement), typeof(void), _this)))
                .ToList();
        }

        /// <summary>
        /// A type written with its full name (Namespace.Type.Member) is registered under an alias
        /// without dots, which the interpreter can read, and the text is rewritten to use it.
        /// </summary>
        private string ReferenceFullTypeNames(string text)
        {
            return ReplaceOutsideStrings(text, code => s_dottedName.Replace(code, match =>
            {
                string[] parts = match.Value.Split('.');
                for (int length = parts.Length; length > 1; length--)
                {
                    string typeName = string.Join(".", parts, 0, length);
                    Type type = AppDomain.CurrentDomain.GetAssemblies()
                        .Select(assembly => assembly.GetType(typeName, false))
                        .FirstOrDefault(found => found != null);
                    if (type != null)
                    {
                        string alias = typeName.Replace('.', '_');
                        _interpreter.Reference(type, alias);
                        return alias + match.Value.Substring(typeName.Length);
                    }
                }
                return match.Value;
            }));
        }

        private static string ReplaceOutsideStrings(string text, Func<string, string> replace)
        {
            StringBuilder result = new StringBuilder();
            int start = 0;
            for (int index = 0; index <= text.Length; index++)
            {
                if (index == text.Length || text[index] == '"' || text[index] == '\'')
                {
                    result.Append(replace(text.Substring(start, index - start)));
                    if (index == text.Length)
                    {
                        break;
                    }
                    int end = StringEnd(text, index);
                    result.Append(text, index, end - index + 1);
                    index = end;
                    start = end + 1;
                }
            }
            return result.ToString();
        }

        private static int StringEnd(string text, int quoteIndex)
        {
            int index = quoteIndex + 1;
            while (index < text.Length && text[index] != text[quoteIndex])
            {
                index += text[index] == '\\' ? 2 : 1;
            }
            return Math.Min(index, text.Length - 1);
        }

        /// <summary>
        /// Statements follow each other separated by ';' or by white space between the end of one
        /// statement and the name that starts the next, outside brackets and string literals.
        /// </summary>
        private static List<string> SplitStatements(string text)
        {
            List<string> statements = new List<string>();
            int depth = 0;
            int start = 0;
            for (int index = 0; index < text.Length; index++)
            {
                char c = text[index];
                if (c == '"' || c == '\'')
                {
                    index = StringEnd(text, index);
                }
                else if (c == '(' || c == '[' || c == '{')
                {
                    depth++;
                }
                else if (c == ')' || c == ']' || c == '}')
                {
                    depth--;
                }
                else if (depth == 0 && (c == ';' || (char.IsWhiteSpace(c) && StartsNextStatement(text, start, index))))
                {
                    statements.Add(text.Substring(start, index - start));
                    start = index + 1;
                }
            }
            statements.Add(text.Substring(start));
            return statements.Where(statement => statement.Trim().Length > 0).ToList();
        }

        private static bool StartsNextStatement(string text, int start, int index)
        {
            string before = text.Substring(start, index - start).TrimEnd();
            string after = text.Substring(index).TrimStart();
            if (before.Length == 0 || after.Length == 0)
            {
                return false;
            }
            char last = before[before.Length - 1];
            bool statementEnds = char.IsLetterOrDigit(last) || last == '_' || last == ')' || last == ']' || last == '"' || last == '\'';
            bool nameStarts = char.IsLetter(after[0]) || after[0] == '_';
            string lastWord = Regex.Match(before, @"\w+$").Value;
            string nextWord = Regex.Match(after, @"^\w+").Value;
            return statementEnds && nameStarts
                && !s_wordsBeforeOperand.Contains(lastWord, StringComparer.OrdinalIgnoreCase)
                && !s_wordsBeforeOperand.Contains(nextWord, StringComparer.OrdinalIgnoreCase);
        }
    }
}
