/*
 * Builds one schema migration script for the source database by running three scripting actions in
 * a fixed order and joining their non-blank outputs. Start and completion events go to the
 * subscribers in the migration context, and one shared progress event is passed into every step.
 * The finished script is stored on the target database info and also returned. Cancellation
 * propagates unchanged, SQL errors are logged and rethrown, and any other failure is logged and
 * replaced with a scripting-failure exception.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Monitor;
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts
{
    /// <summary>
    /// Composes three scripting sub-actions that all read the same migration model, so every step
    /// sees the same source and target database info.
    /// </summary>
    public class GenerateSchemaMigrationScriptAction : SchemaMigrationBaseAction, IGenerateSchemaMigrationScriptAction
    {
        private readonly IScriptDatabaseSchemaObjectsAction _scriptDatabaseSchemaObjectsAction;
        private readonly IScriptAddMembersToRolesAction _scriptAddMembersToRolesAction;
        private readonly IScriptViewIndexesAction _scriptViewIndexesAction;

        public GenerateSchemaMigrationScriptAction(ISchemaMigrationModel migrationModel, ISchemaMigrationLogger logger = null)
            : base(migrationModel, logger)
        {
            // The sub-actions get the base class's Logger rather than the raw constructor
            // argument.
            this._scriptDatabaseSchemaObjectsAction = new ScriptDatabaseSchemaObjectsAction(migrationModel, this.Logger);
            this._scriptAddMembersToRolesAction = new ScriptAddMembersToRolesAction(migrationModel, this.Logger);
            this._scriptViewIndexesAction = new ScriptViewIndexesAction(migrationModel, this.Logger);
        }

        /// <summary>
        /// Returns the concatenated script. On success it also sets the status and the target's
        /// GeneratedSchemaScript.
        /// </summary>
        public async Task<string> ExecuteAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation is checked here and passed only into step 2, so steps 1 and 3 run
                // to completion once started.
                cancellationToken.ThrowIfCancellationRequested();

                this.MigrationContext.Status = MigrationStatus.GeneratingScript;

                // Casting the subscriber to each observer interface throws if it does not
                // implement one. That error reaches the general catch below and is wrapped like
                // any other failure.
                this.MigrationContext.Monitor.Subscribe((IObserver<IScriptGenerationStartEvent>)this.MigrationContext.Subscriber);
                this.MigrationContext.Monitor.Subscribe((IObserver<IScriptGenerationProgressEvent>)this.MigrationContext.Subscriber);
                this.MigrationContext.Monitor.Subscribe((IObserver<IScriptGenerationCompleteEvent>)this.MigrationContext.Subscriber);

                var startEvent = new ScriptGenerationStartEvent(this.MigrationContext);
                // One progress event instance is reused by all three steps.
                var progressEvent = new ScriptGenerationProgressEvent(this.MigrationContext);
                var completeEvent = new ScriptGenerationCompleteEvent(this.MigrationContext);

                // Subscribers hear the start event before any scripting work begins.
                this.MigrationContext.Monitor.ScriptGenerationStartObservers.ForEach(o => o.OnNext(startEvent)); // i.e. Send start event to subscribers

                var finalScriptBuilder = new StringBuilder();

                // 1. Script database schema objects
                var scriptDatabaseObjectsStr = this._scriptDatabaseSchemaObjectsAction.Execute(this.MigrationContext.SourceDatabaseInfo.Name, this.MigrationContext.SourceDatabaseInfo.SqlConnector, this.MigrationContext.SourceDatabaseInfo.SchemaObjects, progressEvent);

                // Blank or whitespace-only output is skipped, so a step with nothing to script
                // adds no empty line to the result.
                if (!string.IsNullOrWhiteSpace(scriptDatabaseObjectsStr))
                {
                    finalScriptBuilder.AppendLine(scriptDatabaseObjectsStr);
                }

                // 2. Script CreateUser and AddRole script
                var scriptAddMembersToRoleStr = await this._scriptAddMembersToRolesAction.ExecuteAsync(
                    this.MigrationContext.SourceDatabaseInfo.SqlConnector,
                    this.MigrationContext.TargetDatabaseInfo.SqlConnector,
                    this.MigrationContext.SourceDatabaseInfo.Name,
                    this.MigrationContext.TargetDatabaseInfo.Name,
                    this.MigrationContext.TargetDatabaseInfo.ExternalDomainName,
                    this.MigrationContext.SourceDatabaseInfo.SchemaObjects,
                    progressEvent,
                    cancellationToken);

                if (!string.IsNullOrWhiteSpace(scriptAddMembersToRoleStr))
                {
                    finalScriptBuilder.AppendLine(scriptAddMembersToRoleStr);
                }

                // 3. Script indexed views
                var scriptViewIndexesStr = this._scriptViewIndexesAction.Execute(this.MigrationContext.SourceDatabaseInfo.Name, this.MigrationContext.SourceDatabaseInfo.SqlConnector, this.MigrationContext.SourceDatabaseInfo.SchemaObjects, progressEvent);

                // Indexes on views are appended last, after the object script from step 1 that
                // defines the views they depend on.
                if (!string.IsNullOrWhiteSpace(scriptViewIndexesStr))
                {
                    finalScriptBuilder.AppendLine(scriptViewIndexesStr);
                }
                
                // The script is saved before the complete event fires, so subscribers handling
                // that event can read it from the context.
                this.MigrationContext.TargetDatabaseInfo.GeneratedSchemaScript = finalScriptBuilder.ToString();
                this.MigrationContext.Status = MigrationStatus.GeneratingScriptCompleted;
                
                this.MigrationContext.Monitor.ScriptGenerationCompleteObservers.ForEach(o => o.OnNext(completeEvent)); // i.e. Send complete event to subscribers

                return finalScriptBuilder.ToString();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown here, before the general catch, so it is never wrapped
                // as a scripting failure.
                throw;
            }
            catch (SqlException ex)
            {
                // SQL errors are logged as database connectivity errors and rethrown as
                // SqlException instead of being wrapped.
                var error = new SqlConnectivityErrorModel(ex, ErrorScope.Database);
                this.Logger.Log(error, ErrorLevel.Error, TelemetryScope.SchemaObjectsScripting);
                throw ex;
            }
            catch (Exception ex)
            {
                // If any step fails, the status stays at GeneratingScript and no complete event is
                // sent.
                var exception = new FailedToScriptDatabaseObjectsException(ex);
                var errorModel =
                    new FailedToScriptDatabaseObjectsErrorModel(ex, ErrorScope.Database);

                this.Logger.Log(errorModel, ErrorLevel.Error, TelemetryScope.SchemaObjectsScripting);

                throw exception;
            }
        }
    }
}
