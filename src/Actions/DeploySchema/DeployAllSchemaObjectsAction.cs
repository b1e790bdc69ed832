/*
 * Deploys a migration's schema to the target database. It can first migrate SQL logins, then runs
 * the generated schema script, and appends both sets of results to the target's DeploymentResults
 * in that order. The two helper actions are built once in the constructor. ExecuteAsync reads and
 * changes the shared MigrationContext (status, results, end time) and returns that same object.
 * Failures take one of three paths: cancellation passes through untouched, SQL errors are logged
 * as connectivity errors and rethrown, and any other error is logged and wrapped in
 * FailedToDeploySchemaException with the target database name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.DeplolySchema;
using Microsoft.SqlServer.Migration.Schema.Contracts.DeplolySchema;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Contracts.Utils;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;

namespace Microsoft.SqlServer.Migration.Schema.Actions.DeploySchema
{
    /// <summary>
    /// Schema Deployment entry class
    /// </summary>
    public class DeployAllSchemaObjectsAction : SchemaMigrationBaseAction, IDeployAllSchemaObjectsAction
    {
        private readonly IDeployDatabaseSchemaObjectsAction _deployDatabaseSchemaAction;
        private readonly IDeploySqlLoginsAction _deploySqlLoginsAction;

        public DeployAllSchemaObjectsAction(ISchemaMigrationModel migrationModel, ISchemaMigrationLogger logger) : base(migrationModel, logger)
        {
            // Both child actions get the base-class Logger property rather than the raw
            // constructor parameter.
            _deployDatabaseSchemaAction = new DeployDatabaseSchemaObjectsAction(migrationModel, Logger);
            _deploySqlLoginsAction = new DeploySqlLoginsAction(Logger);
        }

        /// <summary>
        /// Entry class to Deploy schema async call.
        /// </summary>
        /// <returns></returns>
        public async Task<ISchemaMigrationModel> ExecuteAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // These checks run before the try block, so a missing source or target info escapes as
            // a plain ArgumentNullException that is neither logged nor wrapped.
            if (MigrationContext.SourceDatabaseInfo == null)
            {
                throw new ArgumentNullException("MigrationContext.SourceDatabaseInfo");
            }
            if (MigrationContext.TargetDatabaseInfo == null)
            {
                throw new ArgumentNullException("MigrationContext.TargetDatabaseInfo");
            }

            try
            {
                MigrationContext.Status = MigrationStatus.DeployingSchema;                

                // When this flag is off, only the schema script is deployed and no login results
                // are added.
                if (SchemaMigrationConfiguration.EnableSqlLoginMigration)
                {
                     // Logins are handled before the schema script, so their results come before
                     // the schema results in DeploymentResults.
                     var sqlLoginDeploymentResult = _deploySqlLoginsAction.Execute(
                        MigrationContext.SourceDatabaseInfo.SqlConnector,
                        MigrationContext.TargetDatabaseInfo.SqlConnector,
                        MigrationContext.TargetDatabaseInfo.ExternalDomainName,
                        MigrationContext.SourceDatabaseInfo.SchemaObjects,
                        MigrationContext.SourceDatabaseInfo.UsersWithLoginsToMigrate);
                     if(sqlLoginDeploymentResult.Any())
                     {
                        MigrationContext.TargetDatabaseInfo.DeploymentResults.AddRange(sqlLoginDeploymentResult);
                     }
                }

                // Runs the script already stored in TargetDatabaseInfo.GeneratedSchemaScript
                // against the named target database, and forwards the token so cancellation can
                // interrupt it.
                IList<IScriptDeploymentResult> deploymentResults = await _deployDatabaseSchemaAction.ExecuteAsync(
                    MigrationContext.TargetDatabaseInfo.GeneratedSchemaScript,
                    MigrationContext.TargetDatabaseInfo.Name,
                    MigrationContext.TargetDatabaseInfo.SqlConnector,
                    cancellationToken
                );
                if (deploymentResults.Any())
                {
                    MigrationContext.TargetDatabaseInfo.DeploymentResults.AddRange(deploymentResults);
                }
                // EndedOn is set only on success; if any step throws, it keeps its previous value.
                MigrationContext.EndedOn = DateTimeOffset.Now;
                return MigrationContext;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the other handlers, so it is neither logged nor
                // turned into a deployment failure.
                throw;
            }
            catch(SqlException sqlexception)
            {
                // SqlException is caught ahead of Exception, so SQL errors from either step reach
                // callers unwrapped and are logged as database-scope connectivity errors.
                SqlConnectivityErrorModel sqlConnectError = new SqlConnectivityErrorModel(sqlexception, ErrorScope.Database);
                Logger.Log(sqlConnectError, ErrorLevel.Error, TelemetryScope.SchemaObjectsDeploying);

                throw sqlexception;
            }
            catch (Exception deploySchemaAllException)
            {
                // Any other error, including one from the login step, is rethrown as
                // FailedToDeploySchemaException, built from the target database name and the
                // original exception.
                FailedToDeploySchemaException ex = new FailedToDeploySchemaException(MigrationContext.TargetDatabaseInfo.Name, deploySchemaAllException);
                FailedToDeploySchemaErrorModel errorModel = new FailedToDeploySchemaErrorModel(deploySchemaAllException, ErrorScope.Database);
                Logger.Log(errorModel, ErrorLevel.Error, TelemetryScope.SchemaObjectsDeploying);
                throw ex;
            }
        }
    }
}
