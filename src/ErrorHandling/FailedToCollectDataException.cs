using System;
using System.Globalization;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Exception is thrown when the EnumObjects call fails.
    /// </summary>
    [Serializable]
    public class FailedToCollectDataException : Exception
    {
        /// <summary>
        /// The type is formatted into the resource message with the current culture. The inner
        /// exception keeps the cause.
        /// </summary>
        public FailedToCollectDataException(Type type, Exception innerException) : 
            base(string.Format(CultureInfo.CurrentCulture, Resources.FailedToCollectDataErrorMessage, type),
                innerException)
        {
        }
    }
}
