/*
 * Checks, for every user that the source database info lists as having a login to migrate, whether
 * a login of that name exists on the target server, and reports each one missing with both the
 * login and user names. The list of users comes from the migration model, not from the source
 * connection, which is only checked for null. An empty user list gives a result with no messages.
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
    /// Checks that the SQL logins of the users to migrate exist on the target server.
    /// </summary>
    public class ValidateServerObjectsAction : SchemaMigrationBaseAction, IValidateServerObjectsAction
    {
        private readonly ISmoObjectCreator _smoObjectCreator = new SmoObjectCreator();

        public ValidateServerObjectsAction(ISchemaMigrationModel migrationModel, ISchemaMigrationLogger logger) : base(migrationModel, logger) { }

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

            var result = new ValidationResult();
            // The target's logins are fetched once, before the loop, and every user is checked
            // against that single collection.
            var targetLogins = _smoObjectCreator.GetSmoAzureDbServerObject(targetConnection).Logins;
            foreach (IUserMigrationInfo user in MigrationContext.SourceDatabaseInfo.UsersWithLoginsToMigrate)
            {
                // The SMO collection indexer returns null when no login has that name, and that
                // null is what marks a login as missing.
                if (targetLogins[user.LoginName] == null)
                {
                    result.Messages.Add(string.Format(CultureInfo.InvariantCulture, "Login [{0}] of user [{1}] does not exist on the target server.", user.LoginName, user.UserName));
                }
            }

            Logger.Log(TelemetryScope.SchemaObjectsValidation, string.Format(CultureInfo.InvariantCulture, "Server objects validated: {0} difference(s).", result.Messages.Count));
            return result;
        }
    }
}
