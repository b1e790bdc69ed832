using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// Event when deployment to target is started
    /// </summary>
    public interface IScriptDeploymentStartEvent
    {
        ISchemaMigrationModel MigrationContext { get; }
        /// <summary>
        /// Read-only: the number of batches known when deployment begins.
        /// </summary>
        long TotalBatch { get; }

    }
}
