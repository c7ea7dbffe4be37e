using System.Workflow.Activities.Rules;
using Encore.BL.DeviceDefinition.Parser;
using Encore.BL.Validation.Interface;
using Microsoft.Practices.EnterpriseLibrary.Validation;

namespace Encore.BL.Validation
{
    /// <summary>
    /// Checks serial numbers against the validation rules stored for a serial number type. The
    /// rules run against this object: their conditions read SerialNumber, and each rule whose
    /// condition fails reports its id through AddValidationError.
    /// </summary>
    public class SerialNumberValidator : ISerialNumberValidator
    {
        private readonly string _serialNumberType;
        private ValidationResults _results;

        public SerialNumberValidator(string serialNumberType)
        {
            _serialNumberType = serialNumberType;
        }

        public string SerialNumber { get; private set; }

        /// <summary>
        /// One result for each rule that the serial number fails, its message the rule's id.
        /// </summary>
        public ValidationResults Validate(string serialNumber)
        {
            SerialNumber = serialNumber ?? string.Empty;
            _results = new ValidationResults();

            RuleSet rules = DeviceDefinitionUtilities.GetSerialNumberValidationRules(typeof(SerialNumberValidator), _serialNumberType);
            rules.Execute(new RuleExecution(new RuleValidation(typeof(SerialNumberValidator), null), this));

            return _results;
        }

        public void AddValidationError(string ruleId)
        {
            _results.AddResult(new ValidationResult(ruleId));
        }
    }
}
