using System;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Exception is thrown when validating the migrated schema fails.
    /// </summary>
    [Serializable]
    public class FailedValidateSchemaException : Exception
    {
        /// <summary>
        /// The database name and raw message fill the message in that order.
        /// </summary>
        public FailedValidateSchemaException(string databaseName, Exception rawException) :
            base(
                string.Format("Exception while validating the migrated schema of {0}: {1}", databaseName, rawException.Message),
                rawException)
        {
        }
    }
}
