using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.SqlServer.Migration.Schema.Engine
{
    /// <summary>
    /// Schema Migration Engine
    /// Exposes public method to provide information in order to initiate an schema migration from an existing source connection to a target connection. 
    /// </summary>
    public class SchemaMigrationEngine : SchemaMigrationEngineBase, ISchemaMigrationEngine
    {
        /// <summary>
        /// Create schema migration engine class
        /// </summary>
        /// <param name="sourceConnection">Source database sql connector</param>
        /// <param name="targetConnection">Target database sql connector</param>
        /// <param name="logger">Type of logger</param>
        /// <param name="subscriber">Subscriber for engine to observe on</param>
        public SchemaMigrationEngine(ISqlConnector sourceConnection, ISqlConnector targetConnection, ISchemaMigrationLogger logger = null, ISchemaMigrationProgressSubscriber subscriber = null)
        {
            // Every public method delegates to the workflow built here, so the engine holds no
            // state of its own beyond it.
            Init(sourceConnection, targetConnection, logger, subscriber);
        }
        /// <inheritdoc/>
        public Task<IList<ISchemaMigrationObjectInfo>> CollectSchemaObjects(CancellationToken cancellationToken)
        {
            // All selectable objects are collected; the overload below limits collection to the
            // given selection.
            return _workFlow.CollectSchemaObjects(cancellationToken);
        }

        /// <inheritdoc/>
        public Task<IList<ISchemaMigrationObjectInfo>> CollectSchemaObjects(Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, CancellationToken cancellationToken)
        {
            return _workFlow.CollectSchemaObjects(selectedDatabaseObjects, cancellationToken);
        }

        /// <inheritdoc/>
        public async Task<string> GenerateSchemaMigrationScript(CancellationToken cancellationToken)
        {
            // The script is returned as text and deployed later with DeploySchemaToTarget, which
            // lets callers inspect or edit it in between.
            return await _workFlow.GenerateSchemaMigrationScript(cancellationToken);
        }

        /// <inheritdoc/>
        public async Task<string> GenerateSchemaMigrationScript(Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, CancellationToken cancellationToken)
        {
            return await _workFlow.GenerateSchemaMigrationScript(selectedDatabaseObjects, cancellationToken);
        }

        /// <inheritdoc/>
        public Task<IList<IScriptDeploymentResult>> DeploySchemaToTarget(string tsqlScript, CancellationToken cancellationToken)
        {
            // The script is deployed as given; each result reports on one piece of the deployment.
            return _workFlow.DeploySchemaToTarget(tsqlScript, cancellationToken);
        }

        /// <inheritdoc/>
        public Task<ISchemaMigrationModel> MigrateSchemaToTarget(CancellationToken cancellationToken)
        {
            // Collection, script generation and deployment run in one call, and the results are
            // gathered in the returned model.
            return _workFlow.MigrateSchemaToTarget(cancellationToken);
        }

        /// <inheritdoc/>
        public Task<ISchemaMigrationModel> MigrateSchemaToTarget(Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, CancellationToken cancellationToken)
        {
            return _workFlow.MigrateSchemaToTarget(selectedDatabaseObjects, cancellationToken);
        }
    }
}
