/*
 * Event data for progress during deployment: the migration model, how many batches are deployed so
 * far, how many of those succeeded or failed, and the error messages; the counts have setters, so
 * they can be updated as deployment runs.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// Event when progress on deployment to target 
    /// </summary>
    public interface IScriptDeploymentProgressEvent 
    {
        ISchemaMigrationModel MigrationContext { get; }
        long DeployedCount { get; set; }
        long SucceededDeploymentCount { get; set; }
        long FailedDeploymentCount { get; set; }
        IList<string> Errors { get; set; }
    }
}
