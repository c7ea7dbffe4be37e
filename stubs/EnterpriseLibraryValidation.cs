// Stand-in for Microsoft.Practices.EnterpriseLibrary.Validation (Enterprise Library's
// Validation Application Block, not served by any registry): the results of a validation.
// Only the members that the project calls are here.

using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Practices.EnterpriseLibrary.Validation
{
    public class ValidationResult
    {
        public ValidationResult(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class ValidationResults : IEnumerable<ValidationResult>
    {
        private readonly List<ValidationResult> _results = new List<ValidationResult>();

        public bool IsValid
        {
            get { return _results.Count == 0; }
        }

        public int Count
        {
            get { return _results.Count; }
        }

        public void AddResult(ValidationResult validationResult)
        {
            _results.Add(validationResult);
        }

        public IEnumerator<ValidationResult> GetEnumerator()
        {
            return _results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
