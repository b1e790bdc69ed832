using System;
using Microsoft.SqlServer.Migration.Schema;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Exception that is thrown when a graph that cannot have duplicate vertices is passed in.
    /// </summary>
    [Serializable]
    public class DuplicateVerticesException : Exception
    {
        /// <summary>
        /// The message comes from resources, with no information about which vertex was duplicated.
        /// </summary>
        public DuplicateVerticesException()
            : base(Resources.DuplicateVerticesExceptionErrorMessage)
        {
        }
    }
}
