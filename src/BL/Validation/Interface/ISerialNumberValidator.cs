/*
 * Checks a serial number and returns the results of the validation.
 */
using Microsoft.Practices.EnterpriseLibrary.Validation;

namespace Encore.BL.Validation.Interface
{
    public interface ISerialNumberValidator
    {
        ValidationResults Validate(string serialNumber);
    }
}
