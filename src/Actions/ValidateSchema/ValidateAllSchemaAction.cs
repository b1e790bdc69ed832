using Microsoft.SqlServer.Migration.Schema.Actions.FetchTargetFromSource;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.FetchTargetMetadata;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.ValidateSchema;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Models;
using System;

namespace Microsoft.SqlServer.Migration.Schema.Actions.ValidateSchema
{
    /// <summary>
    /// Bootstrap class that synchronously executes the schema validation steps:
    /// - Step 1: Validating server objects
    /// - Step 2: Validating database objects
    /// - Step 3: Validating database options
    /// </summary>
    public class ValidateAllSchemaAction : SchemaMigrationBaseAction, IValidateAllSchemaAction
    {
        /// <summary>
        /// The step actions are created just before each step runs, so each one is built from the
        /// context as it stands then.
        /// </summary>
        private IValidateServerObjectsAction _validateServerSchemaAction;
        private IValidateDatabaseObjectsAction _validateDatabaseSchemaAction;
        private IValidateDatabaseOptionsAction _validateDatabaseOptionsAction;
        private IPopulateClusteredIndexColumnsAction _populateClusteredIndexColumnsAction;

        public ValidateAllSchemaAction(ISchemaMigrationModel migrationModel, ISchemaMigrationLogger logger) : base(migrationModel, logger){}

        /// <summary>
        /// Entrypoint method that will execute the schema validation steps
        /// - Step 1: Validating server objects
        /// - Step 2: Validating database objects
        /// - Step 3: Validating database options
        /// </summary>
        /// <returns></returns>
        public ISchemaMigrationModel Execute()
        {
            // Status is set before any step runs, so observers see Validating even when the first
            // step fails.
            MigrationContext.Status = MigrationStatus.Validating;

            try
            {
                ServerValidationInitialization();
                // Order matters: server, then database objects, then clustered index columns, then
                // database options; each result is stored on the shared context before the next
                // step starts.
                MigrationContext.TargetServerInfo.ServerValidationResult = _validateServerSchemaAction.Execute(MigrationContext.SourceServerInfo.SqlConnector,
                    MigrationContext.TargetServerInfo.SqlConnector);

                DatabaseValidationInitialization();
                MigrationContext.TargetDatabaseInfo.DatabaseValidationResult = _validateDatabaseSchemaAction.Execute(MigrationContext.SourceDatabaseInfo.Name, MigrationContext.SourceDatabaseInfo.SchemaObjects,
                    MigrationContext.TargetDatabaseInfo.SqlConnector);

                ClusteredIndexValidationInitialization();
                // Fills in clustered index columns for the target objects; it returns nothing and
                // only changes the objects in place.
                _populateClusteredIndexColumnsAction.Execute(MigrationContext.TargetDatabaseInfo.SchemaObjects, MigrationContext.TargetDatabaseInfo.SqlConnector);

                DatabaseOptionsValidationInitialization();
                MigrationContext.DatabaseOptionsValidationResult = _validateDatabaseOptionsAction.Execute(MigrationContext.SourceDatabaseInfo.SqlConnector, MigrationContext.TargetDatabaseInfo.SqlConnector);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception validateSchemaAllException)
            {
                // Any other failure is logged once and wrapped with the target database name, so
                // callers get one exception type for every validation step.
                var ex = new FailedValidateSchemaException(MigrationContext.TargetDatabaseInfo.Name, validateSchemaAllException);
                var error = new FailedToValidateSchemaErrorModel(validateSchemaAllException, ErrorScope.All);
                Logger.Log(error, ErrorLevel.Error, TelemetryScope.SchemaObjectsValidation);
                throw ex;
            }
            // The end time is set only when every step succeeds; after a failure it stays unset.
            MigrationContext.EndedOn = DateTimeOffset.Now;
            return MigrationContext;
        }

        /// <summary>
        /// Helper method which initializes all the validate server objects modeules required for schema validation
        /// </summary>
        private void ServerValidationInitialization()
        {
            _validateServerSchemaAction = new ValidateServerObjectsAction(MigrationContext, Logger);
        }

        /// <summary>
        /// Helper method which initializes all the validate database objects modeules required for schema validation
        /// </summary>
        private void DatabaseValidationInitialization()
        {
            _validateDatabaseSchemaAction = new ValidateDatabaseObjectsAction(MigrationContext, Logger);
        }

        /// <summary>
        /// Helper method which initializes modeules required for schema validation of database options
        /// </summary>
        private void DatabaseOptionsValidationInitialization()
        {
            _validateDatabaseOptionsAction = new ValidateDatabaseOptionsAction(MigrationContext, Logger);
        }

        /// <summary>
        /// Helper method which initializes all the populate clustered index columns modeules required for schema validation
        /// </summary>
        private void ClusteredIndexValidationInitialization()
        {
            // The clustered index step depends on the target server version, so it is built from
            // the version recorded in the context.
            var targetServerVersion = new ServerVersion(MigrationContext.TargetServerInfo.ServerVersion);
            _populateClusteredIndexColumnsAction = new PopulateClusteredIndexColumnsAction(targetServerVersion, MigrationContext, Logger);
        }
    }
}
