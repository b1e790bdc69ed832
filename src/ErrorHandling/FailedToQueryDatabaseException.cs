using System;
using Microsoft.SqlServer.Migration.Schema;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Exception is thrown when SMO calls to query the database fail.
    /// </summary>
    [Serializable]
    public class FailedToQueryDatabaseException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FailedToQueryDatabaseException"/> class.
        /// </summary>
        public FailedToQueryDatabaseException()
            : base(
                Resources.FailedToQueryDatabaseErrorMessage)
        {
        }
    }
}
