using System;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Exception is thrown when a failure occurs during the scripting of database objects.
    /// </summary>
    [Serializable]
    public class FailedToScriptDatabaseObjectsException : Exception
    {
        /// <summary>
        /// The raw message is embedded in the text, and the exception is kept as InnerException. A
        /// null argument throws.
        /// </summary>
        public FailedToScriptDatabaseObjectsException(Exception rawException) :
            base(
                string.Format(Resources.FailedToScriptDatabaseObjectsMessage, rawException.Message),
                rawException)
        {
        }
    }
}
