/*
 * Event data for the end of deployment: the migration model, the number of batches that succeeded
 * and failed, the total number of batches, and the error messages.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// Event when deployment to target is completed
    /// </summary>
    public interface IScriptDeploymentCompleteEvent
    {
        ISchemaMigrationModel MigrationContext { get; }
        long SucceededDeploymentCount { get; set; }
        long FailedDeploymentCount { get; set; }
        long TotalBatch { get; set; }
        IList<string> Errors { get; set; }
    }
}
