using System.IO;
using System.Xml;
using System.Xml.Schema;
using Microsoft.Practices.EnterpriseLibrary.Validation;

namespace Encore.Utilities
{
    public static class XmlSchemaValidator
    {
        /// <summary>
        /// Validates the XML text against the XSD text. Each schema error becomes one result, in
        /// document order; a document that is not well formed gives one result for that.
        /// </summary>
        public static ValidationResults ValidateXml(string xml, string xsd)
        {
            ValidationResults results = new ValidationResults();

            XmlReaderSettings settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            using (XmlReader schemaReader = XmlReader.Create(new StringReader(xsd)))
            {
                settings.Schemas.Add(null, schemaReader);
            }
            settings.ValidationEventHandler += (sender, e) =>
            {
                if (e.Severity == XmlSeverityType.Error)
                {
                    results.AddResult(new ValidationResult(e.Message));
                }
            };

            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                {
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (XmlException ex)
            {
                results.AddResult(new ValidationResult(ex.Message));
            }

            return results;
        }
    }
}
