using System;
using Microsoft.SqlServer.Migration.Schema;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Exception that is thrown when a cycle is detected in a graph that is in DAG format
    /// </summary>
    [Serializable]
    public class CycleDetectedException : Exception
    {
        /// <summary>
        /// The message comes from resources, and the vertices in the cycle are not included.
        /// </summary>
        public CycleDetectedException()
            : base(Resources.CycleDetectedExceptionErrorMessage)
        {
        }
    }
}
