/*
 * Drives a schema migration from a source to a target connection in three stages: collect schema
 * objects, generate a T-SQL script, deploy it. Each public method builds fresh action objects that
 * all share one migration model and one logger. Results therefore accumulate in that model across
 * calls on the same instance. Generation always collects first and full migration always generates
 * first, while DeploySchemaToTarget skips both and takes a caller-supplied script. Overloads with
 * a selected-objects dictionary pass it only to collection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Migration.Schema.Actions.CollectObjects;
using Microsoft.SqlServer.Migration.Schema.Actions.DeploySchema;
using Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Actions;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Contracts.Workflows;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Workflows
{
    public class SchemaMigrationWorkflow : ISchemaMigrationWorkflow
    {
        private ISchemaMigrationLogger _logger;
        /// <summary>
        /// Created once per workflow and passed to every action, so collected objects, deployment
        /// results, status and errors from one call stay visible to later calls.
        /// </summary>
        private ISchemaMigrationModel _migrationModel;
        private ISqlConnector _sourceConnection;
        private ISqlConnector _targetConnection;

        /// <summary>
        /// A null logger is replaced by a default SchemaMigrationLogger. The subscriber is stored
        /// only inside the model, which is all the actions receive besides the logger.
        /// </summary>
        public SchemaMigrationWorkflow(ISqlConnector sourceConnection, ISqlConnector targetConnection, ISchemaMigrationLogger logger, ISchemaMigrationProgressSubscriber subscriber)
        {
            this._sourceConnection = sourceConnection;
            this._targetConnection = targetConnection;
            this._logger = logger ?? new SchemaMigrationLogger();
            this._migrationModel = new SchemaMigrationModel(subscriber);
        }

        public async Task<IList<ISchemaMigrationObjectInfo>> CollectSchemaObjects(CancellationToken cancellationToken)
        {
            // The trailing positional null fills the selected-objects argument. The named
            // arguments before it sit in their declared positions, which C# requires for a
            // positional argument after named ones.
            var collectAction = new CollectAllSchemaObjectsAction(
                    sourceConnection: _sourceConnection,
                    targetConnection: _targetConnection,
                    migrationModel: _migrationModel,
                    logger: _logger,
                    null);

            return await collectAction.ExecuteAsync(cancellationToken);
        }

        public async Task<IList<ISchemaMigrationObjectInfo>> CollectSchemaObjects(
            Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, 
            CancellationToken cancellationToken)
        {
            var collectAction = new CollectAllSchemaObjectsAction(
                    sourceConnection: _sourceConnection,
                    targetConnection: _targetConnection,
                    migrationModel: _migrationModel,
                    logger: _logger,
                    selectedDatabaseObjects);

            return await collectAction.ExecuteAsync(cancellationToken);
        }

        /// <summary>
        /// Deploy script on target system.
        /// </summary>
        public async Task<IList<IScriptDeploymentResult>> DeploySchemaToTarget(string tsqlScript, CancellationToken cancellationToken)
        {
            // With no collection or generation on this path, the metadata collector is the only
            // step here that receives both connections along with the model.
            var collectMetadataAction = new SqlMetadataCollector();
            await collectMetadataAction.CollectSqlMetadataAsync(
                _sourceConnection,
                _targetConnection,
                _migrationModel,
                cancellationToken);

            // The deployment action receives only the model and logger, so the caller's script is
            // handed over through the model and must be set before ExecuteAsync.
            this._migrationModel.TargetDatabaseInfo.GeneratedSchemaScript = tsqlScript;

            var deploymentAction = new DeployAllSchemaObjectsAction(
                    migrationModel: _migrationModel,
                    logger: _logger);

            await deploymentAction.ExecuteAsync(cancellationToken);

            // Where is lazy, so this filter runs again on each enumeration of failures.
            var failures = _migrationModel.TargetDatabaseInfo.DeploymentResults.Where(
                r => !r.ExecutionSucceeded);

            // For example, three results with one unsuccessful give CompletedWithError; an empty
            // result list has no failures and gives Completed.
            if (failures.Any())
            {
                _migrationModel.Status = MigrationStatus.CompletedWithError;
                // Errors receives a deferred query, so its messages are read from
                // DeploymentResults each time it is enumerated.
                _migrationModel.Errors = failures.Select(r => r.ResultMessage);
            }
            else
            {
                _migrationModel.Status = MigrationStatus.Completed;
            }

            // Returns every result, successes included, not only the failures.
            return _migrationModel.TargetDatabaseInfo.DeploymentResults;
        }

        public async Task<ISchemaMigrationModel> MigrateSchemaToTarget(CancellationToken cancellationToken)
        {
            // The generation overload collects objects first. Its returned script is not used
            // here, so deployment works from what the shared model holds.
            await GenerateSchemaMigrationScript(cancellationToken);

            var deploymentAction = new DeployAllSchemaObjectsAction(
                migrationModel: _migrationModel,
                logger: _logger);

            await deploymentAction.ExecuteAsync(cancellationToken);

            // Same status rule as DeploySchemaToTarget: any unsuccessful result marks the model
            // CompletedWithError.
            var failures = _migrationModel.TargetDatabaseInfo.DeploymentResults.Where(
                r => !r.ExecutionSucceeded);

            if (failures.Any())
            {
                _migrationModel.Status = MigrationStatus.CompletedWithError;
                _migrationModel.Errors = failures.Select(r => r.ResultMessage);
            }
            else
            {
                _migrationModel.Status = MigrationStatus.Completed;
            }

            return _migrationModel;
        }

        public async Task<string> GenerateSchemaMigrationScript(
            Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects,
            CancellationToken cancellationToken)
        {
            // Collection must finish first because the generation action is given only the model
            // and logger.
            await CollectSchemaObjects(selectedDatabaseObjects, cancellationToken);

            var generateScriptAction = new GenerateSchemaMigrationScriptAction(
                    migrationModel: this._migrationModel,
                    logger: _logger);
            return await generateScriptAction.ExecuteAsync(cancellationToken);
        }

        public async Task<string> GenerateSchemaMigrationScript(CancellationToken cancellationToken)
        {
            await CollectSchemaObjects(cancellationToken);

            var generateScriptAction = new GenerateSchemaMigrationScriptAction(
                    migrationModel: this._migrationModel,
                    logger: _logger);
            return await generateScriptAction.ExecuteAsync(cancellationToken);
        }

        public async Task<ISchemaMigrationModel> MigrateSchemaToTarget(
            Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, 
            CancellationToken cancellationToken)
        {
            // The selection reaches only collection; generation and deployment work from the model
            // that collection filled.
            await GenerateSchemaMigrationScript(selectedDatabaseObjects, cancellationToken);

            var deploymentAction = new DeployAllSchemaObjectsAction(
                migrationModel: _migrationModel,
                logger: _logger);

            await deploymentAction.ExecuteAsync(cancellationToken);

            var failures = _migrationModel.TargetDatabaseInfo.DeploymentResults.Where(
                r => !r.ExecutionSucceeded);

            if (failures.Any())
            {
                _migrationModel.Status = MigrationStatus.CompletedWithError;
                _migrationModel.Errors = failures.Select(r => r.ResultMessage);
            }
            else
            {
                _migrationModel.Status = MigrationStatus.Completed;
            }

            return _migrationModel;
        }
    }
}
