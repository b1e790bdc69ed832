/*
 * Loads the source and target databases as SMO objects and compares their collation and
 * compatibility level, adding one message for each option that differs. Each database is the one
 * that its connector's connection currently points at. The source is opened through the regular
 * SMO server object and the target through the Azure one.
 */
using Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.ValidateSchema;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;
using System;
using System.Globalization;

namespace Microsoft.SqlServer.Migration.Schema.Actions.ValidateSchema
{
    /// <summary>
    /// Checks that the source and target databases agree on their collation and compatibility level.
    /// </summary>
    public class ValidateDatabaseOptionsAction : SchemaMigrationBaseAction, IValidateDatabaseOptionsAction
    {
        /// <summary>
        /// Each action instance makes its own SmoObjectCreator, and it is used for both servers.
        /// </summary>
        private readonly ISmoObjectCreator _smoObjectCreator = new SmoObjectCreator();

        public ValidateDatabaseOptionsAction(ISchemaMigrationModel migrationModel, ISchemaMigrationLogger logger) : base(migrationModel, logger) { }

        public ValidationResult Execute(ISqlConnector sourceConnection, ISqlConnector targetConnection)
        {
            if (sourceConnection == null)
            {
                throw new ArgumentNullException(nameof(sourceConnection));
            }
            if (targetConnection == null)
            {
                throw new ArgumentNullException(nameof(targetConnection));
            }

            // The database is picked by the name of the database the connection is currently
            // using, not by any name stored in the migration model.
            var source = _smoObjectCreator.GetSmoServerObject(sourceConnection).Databases[sourceConnection.SqlConnection.Database];
            var target = _smoObjectCreator.GetSmoAzureDbServerObject(targetConnection).Databases[targetConnection.SqlConnection.Database];

            var result = new ValidationResult();
            AddDifference(result, "Collation", source.Collation, target.Collation);
            // CompatibilityLevel is an SMO enum, so the two sides are compared by enum names such
            // as Version140.
            AddDifference(result, "Compatibility level", source.CompatibilityLevel.ToString(), target.CompatibilityLevel.ToString());

            Logger.Log(TelemetryScope.SchemaObjectsValidation, string.Format(CultureInfo.InvariantCulture, "Database options validated: {0} difference(s).", result.Messages.Count));
            return result;
        }

        private static void AddDifference(ValidationResult result, string option, string sourceValue, string targetValue)
        {
            // The comparison is ordinal and ignores case, so SQL_Latin1_General_CP1_CI_AS and
            // sql_latin1_general_cp1_ci_as count as equal. Two null values match, while a null on
            // one side only is reported as a difference.
            if (!string.Equals(sourceValue, targetValue, StringComparison.OrdinalIgnoreCase))
            {
                result.Messages.Add(string.Format(CultureInfo.InvariantCulture, "{0} differs: source {1}, target {2}.", option, sourceValue, targetValue));
            }
        }
    }
}
