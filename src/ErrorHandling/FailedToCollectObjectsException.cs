using System;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Exception is thrown when a failure occurs during the collection of database objects.
    /// </summary>
    [Serializable]
    public class FailedToCollectObjectsException : Exception
    {
        /// <summary>
        /// The database name and raw message are put into the resource text, and the raw
        /// exception is also kept as the inner exception. A null rawException throws before the
        /// base constructor runs.
        /// </summary>
        public FailedToCollectObjectsException(string databaseName, Exception rawException) : 
            base(
                string.Format(Resources.FailedToCollectObjectsMessage, databaseName, rawException.Message),
                rawException)
        {
        }
    }
}
