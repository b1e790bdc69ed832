using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.DeplolySchema
{
    /// <summary>
    /// Database migration script execution interface.
    /// </summary>
    public interface IDeployDatabaseSchemaObjectsAction
    {
        /// <summary>
        /// Executes the action of deploying database migration script.
        /// </summary>
        /// <param name="deploymentScript">Database migration script.</param>
        /// <param name="targetDatabaseName">Target database name.</param>
        /// <param name="targetConnection">Target database connection.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="timeout">Deployment timeout.</param>
        Task<IList<IScriptDeploymentResult>> ExecuteAsync(string deploymentScript,
            string targetDatabaseName,
            ISqlConnector targetConnection,
            CancellationToken cancellationToken,
            TimeSpan? timeout = default(TimeSpan?));
    }
}
