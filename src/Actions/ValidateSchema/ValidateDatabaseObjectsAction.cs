/*
 * Collects the target database's objects again and reports each source object selected for
 * migration that has no target object with the same type and full name. Each missing object gives
 * one message. The result has no messages when every selected object is found. Objects not
 * selected for migration are never checked, and objects that exist only in the target are not
 * reported.
 */
using Microsoft.SqlServer.Migration.Schema.Actions.CollectObjects;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.ValidateSchema;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Microsoft.SqlServer.Migration.Schema.Actions.ValidateSchema
{
    /// <summary>
    /// Checks that each source object selected for migration exists in the target database, by
    /// type and full name.
    /// </summary>
    public class ValidateDatabaseObjectsAction : SchemaMigrationBaseAction, IValidateDatabaseObjectsAction
    {
        public ValidateDatabaseObjectsAction(ISchemaMigrationModel migrationModel, ISchemaMigrationLogger logger) : base(migrationModel, logger) { }

        public ValidationResult Execute(string sourceDatabaseName, IList<ISchemaMigrationObjectInfo> sourceObjects, ISqlConnector targetConnection)
        {
            // An empty name is also rejected, and it raises the same ArgumentNullException as
            // null.
            if (string.IsNullOrEmpty(sourceDatabaseName))
            {
                throw new ArgumentNullException(nameof(sourceDatabaseName));
            }
            if (sourceObjects == null)
            {
                throw new ArgumentNullException(nameof(sourceObjects));
            }
            if (targetConnection == null)
            {
                throw new ArgumentNullException(nameof(targetConnection));
            }

            // The target is read again, so objects deployed since collection are found.
            var targetObjects = new CollectDatabaseSchemaObjectsAction()
                .ExecuteAsync(targetConnection.SqlConnection, MigrationContext.TargetDatabaseInfo, CancellationToken.None)
                .GetAwaiter().GetResult();
            // Each key is the type's text joined directly to the full name; for example, Table and
            // dbo.T give Tabledbo.T. The default string comparer is ordinal and case-sensitive, so
            // names that differ only in case count as missing.
            var targetNames = new HashSet<string>(targetObjects.Select(o => o.ObjectType + o.DatabaseObjectFullName));

            var result = new ValidationResult();
            foreach (var sourceObject in sourceObjects.Where(o => o.IsSelectedForMigration))
            {
                if (!targetNames.Contains(sourceObject.ObjectType + sourceObject.DatabaseObjectFullName))
                {
                    result.Messages.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} of database {2} does not exist in the target database.",
                        sourceObject.ObjectType, sourceObject.DatabaseObjectFullName, sourceDatabaseName));
                }
            }

            // The logged count equals the number of missing objects, since each one adds exactly
            // one message.
            Logger.Log(TelemetryScope.SchemaObjectsValidation, string.Format(CultureInfo.InvariantCulture, "Database objects validated: {0} difference(s).", result.Messages.Count));
            return result;
        }
    }
}
