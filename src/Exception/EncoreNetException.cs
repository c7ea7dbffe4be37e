using System;

namespace Encore.Exception
{
    /// <summary>
    /// The product's own exception. The type passed in is recorded as the exception's source.
    /// </summary>
    public class EncoreNetException : System.Exception
    {
        public EncoreNetException(string message)
            : base(message)
        {
        }

        public EncoreNetException(string message, Type source)
            : base(message)
        {
            Source = source.FullName;
        }

        public EncoreNetException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        public EncoreNetException(string message, System.Exception innerException, Type source)
            : base(message, innerException)
        {
            Source = source.FullName;
        }
    }
}
