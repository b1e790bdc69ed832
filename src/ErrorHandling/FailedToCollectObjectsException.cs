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
        /// The raw message is put into the resource text and also kept as the inner exception. A
        /// null rawException throws before the base constructor runs.
        /// </summary>
        public FailedToCollectObjectsException(Exception rawException) : 
            base(
                string.Format(Resources.FailedToCollectObjectsMessage, rawException.Message),
                rawException)
        {
        }
    }
}
