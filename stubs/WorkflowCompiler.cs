// Stand-in for System.Workflow.ComponentModel.Compiler of the .NET Framework rules engine
// (Windows only, not served by any registry): the validation error that RuleSet.Execute
// reports. Only the members that the project reads are here.

namespace System.Workflow.ComponentModel.Compiler
{
    public class ValidationError
    {
        internal const int TypeMismatch = 1;

        internal ValidationError(string errorText, int errorNumber, string propertyName)
        {
            ErrorText = errorText;
            ErrorNumber = errorNumber;
            PropertyName = propertyName;
        }

        public int ErrorNumber { get; }

        public string ErrorText { get; }

        public string PropertyName { get; }
    }
}
