using System;
using Microsoft.SqlServer.Migration.Schema;
namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Exception that is thrown when a edge cannot be added
    /// </summary>
    [Serializable]
    public class AddEdgeException : Exception
    {
        /// <summary>
        /// The message always comes from the resource string and carries no details about the edge.
        /// </summary>
        public AddEdgeException()
            : base(Resources.AddEdgeExceptionErrorMessage)
        {
        }
    }
}
