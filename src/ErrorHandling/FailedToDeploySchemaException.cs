using System;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Exception is thrown when deployment of the generated schema script fails.
    /// </summary>
    [Serializable]
    public class FailedToDeploySchemaException : Exception
    {
        /// <summary>
        /// The database name and raw message fill the resource format in that order. A null
        /// rawException throws a NullReferenceException.
        /// </summary>
        public FailedToDeploySchemaException(string databaseName, Exception rawException) :
            base(
                string.Format(Resources.FailedToDeploySchemaMessage, databaseName, rawException.Message),
                rawException)
        {
        }
    }
}
