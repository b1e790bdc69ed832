using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Utils;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Telemetry;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Globalization;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts
{
    using Microsoft.SqlServer.Management.Smo;
    /// <summary>
    /// This action generates a script that adds members to user defined roles.
    /// </summary>
    public class ScriptAddMembersToRolesAction : IScriptAddMembersToRolesAction
    {
        /// <summary>
        /// Text template for an Active Directory user.
        /// </summary>
        private const string ExternalNameTemplate = "{0}@{1}";

        private const string AlterRoleAddMemberTemplate = "ALTER ROLE {0} ADD MEMBER {1}";

        private const string BatchTerminator = "GO";

        private readonly ISchemaMigrationScriptFormatter _scriptFormatter;
        private readonly ISmoObjectCreator _smoObjectCreator;
        private readonly ISchemaMigrationModel _migrationContext;
        private readonly ISchemaMigrationLogger _logger;

        /// <summary>
        /// This mapping is used for ownership targets keyed by migration object type. Types with no
        /// securable kind, such as triggers or rules, map to NotSpecified.
        /// </summary>
        private static readonly IReadOnlyDictionary<DatabaseObjectType, SecurityObjectKind> DatabaseObjectTypeToDacFxSecurityObjectKindMapping
            = new Dictionary<DatabaseObjectType, SecurityObjectKind>()
              {
                  { DatabaseObjectType.Unknown, SecurityObjectKind.NotSpecified },
                  { DatabaseObjectType.ApplicationRole, SecurityObjectKind.ApplicationRole },
                  { DatabaseObjectType.DatabaseDdlTrigger, SecurityObjectKind.NotSpecified },
                  { DatabaseObjectType.DatabaseRole, SecurityObjectKind.Role },
                  { DatabaseObjectType.Default, SecurityObjectKind.NotSpecified },
                  { DatabaseObjectType.FullTextCatalog, SecurityObjectKind.FullTextCatalog },
                  { DatabaseObjectType.PlanGuide, SecurityObjectKind.NotSpecified },
                  { DatabaseObjectType.Rule, SecurityObjectKind.NotSpecified },
                  { DatabaseObjectType.Schema, SecurityObjectKind.Schema },
                  { DatabaseObjectType.SqlAssembly, SecurityObjectKind.Assembly },
                  { DatabaseObjectType.StoredProcedure, SecurityObjectKind.Object },
                  { DatabaseObjectType.Synonym, SecurityObjectKind.Object },
                  { DatabaseObjectType.Table, SecurityObjectKind.Object },
                  { DatabaseObjectType.UserDefinedAggregate, SecurityObjectKind.Object },
                  { DatabaseObjectType.UserDefinedDataType, SecurityObjectKind.Type },
                  { DatabaseObjectType.UserDefinedFunction, SecurityObjectKind.Object },
                  { DatabaseObjectType.UserDefinedTableType, SecurityObjectKind.Type },
                  { DatabaseObjectType.User, SecurityObjectKind.User },
                  { DatabaseObjectType.View, SecurityObjectKind.Object },
                  { DatabaseObjectType.XmlSchemaCollection, SecurityObjectKind.XmlSchemaCollection },
              };

        /// <summary>
        /// This mapping is used for permission targets keyed by the SMO permission object class.
        /// </summary>
        private static readonly IReadOnlyDictionary<ObjectClass, SecurityObjectKind> ObjectClassSmoToDacFxMapping
            = new Dictionary<ObjectClass, SecurityObjectKind>()
              {
                  { ObjectClass.Database, SecurityObjectKind.Database },
                  { ObjectClass.ObjectOrColumn, SecurityObjectKind.Object },
                  { ObjectClass.Schema, SecurityObjectKind.Schema },
                  { ObjectClass.SqlAssembly, SecurityObjectKind.Assembly },
                  { ObjectClass.UserDefinedType, SecurityObjectKind.Type },
                  { ObjectClass.SecurityExpression, SecurityObjectKind.NotSpecified },
                  { ObjectClass.XmlNamespace, SecurityObjectKind.XmlSchemaCollection },
                  { ObjectClass.MessageType, SecurityObjectKind.MessageType },
                  { ObjectClass.ServiceContract, SecurityObjectKind.Contract },
                  { ObjectClass.Service, SecurityObjectKind.Service },
                  { ObjectClass.RemoteServiceBinding, SecurityObjectKind.RemoteServiceBinding },
                  { ObjectClass.ServiceRoute, SecurityObjectKind.Route },
                  { ObjectClass.FullTextCatalog, SecurityObjectKind.FullTextCatalog },
                  { ObjectClass.SymmetricKey, SecurityObjectKind.SymmetricKey },
                  { ObjectClass.Certificate, SecurityObjectKind.Certificate },
                  { ObjectClass.AsymmetricKey, SecurityObjectKind.AsymmetricKey },
                  { ObjectClass.FullTextStopList, SecurityObjectKind.FullTextStopList },
                  { ObjectClass.SearchPropertyList, SecurityObjectKind.SearchPropertyList },
                  { ObjectClass.Server, SecurityObjectKind.Server },
                  { ObjectClass.ServerPrincipal, SecurityObjectKind.Login },
                  { ObjectClass.Endpoint, SecurityObjectKind.Endpoint },
                  { ObjectClass.AvailabilityGroup, SecurityObjectKind.AvailabilityGroup },
                  { ObjectClass.User, SecurityObjectKind.User },
                  { ObjectClass.DatabaseRole, SecurityObjectKind.Role },
                  { ObjectClass.ApplicationRole, SecurityObjectKind.ApplicationRole },
                  { ObjectClass.Login, SecurityObjectKind.Login },
                  { ObjectClass.ServerRole, SecurityObjectKind.ServerRole },
                  { ObjectClass.ExternalDataSource, SecurityObjectKind.NotSpecified },
                  { ObjectClass.ExternalFileFormat, SecurityObjectKind.NotSpecified },
              };

        /// <summary>
        /// The principal_id list limits results to the built-in fixed database roles, and type 'R'
        /// limits them to roles. The RIGHT and LEFT outer joins act as inner joins because of the
        /// filter on DP2.name.
        /// </summary>
        private const string SelectFixedDatabaseRolesForPrincipalQueryText =
            @"
            SELECT DP1.name AS RoleName
            FROM sys.database_role_members AS DRM
                RIGHT OUTER JOIN sys.database_principals AS DP1
                    ON DRM.role_principal_id = DP1.principal_id
                LEFT OUTER JOIN sys.database_principals AS DP2
                    ON DRM.member_principal_id = DP2.principal_id
            WHERE DP1.type = 'R'
                AND DP1.principal_id IN (0, 16384, 16385, 16386, 16387, 16389, 16390, 16391, 16392, 16393)
                AND DP2.name = @principal_name
            ORDER BY DP1.name;";

        /// <summary>
        /// Constructor used for instantiating the Action.
        /// </summary>
        public ScriptAddMembersToRolesAction(ISchemaMigrationModel model, ISchemaMigrationLogger logger)
        {
            // The SMO object creator and script formatter are created here rather than injected. A
            // null logger is replaced with a default one.
            _smoObjectCreator = new SmoObjectCreator();
            _scriptFormatter = new SchemaMigrationScriptFormatter();
            _migrationContext = model;
            _logger = logger ?? new SchemaMigrationLogger();
        }

        public async Task<string> ExecuteAsync(
            ISqlConnector sourceConnection,
            ISqlConnector targetConnection,
            string sourceDatabaseName,
            string targetDatabaseName,
            string externalDomainName,
            IEnumerable<ISchemaMigrationObjectInfo> schemaObjects,
            IScriptGenerationProgressEvent progressEvent,
            CancellationToken cancellationToken)
        {
            if (sourceConnection == null)
            {
                throw new ArgumentNullException("sourceConnectionInfo");
            }

            if (targetConnection == null)
            {
                throw new ArgumentNullException("targetConnectionInfo");
            }

            if (string.IsNullOrEmpty(sourceDatabaseName))
            {
                throw new ArgumentNullException("sourceDatabaseName");
            }

            if (string.IsNullOrEmpty(targetDatabaseName))
            {
                throw new ArgumentNullException("targetDatabaseName");
            }

            if (schemaObjects == null)
            {
                throw new ArgumentNullException("schemaObjects");
            }

            // An empty object list returns an empty string without connecting to the source.
            if (!schemaObjects.Any())
            {
                return string.Empty;
            }

            var finalScriptBuilder = new StringBuilder();

            try
            {
                Server sourceServer = _smoObjectCreator.GetSmoServerObject(sourceConnection);
                // The source database is looked up by name. The per-step catches report a missing
                // database as per-object errors.
                Database sourceDatabase = sourceServer.Databases[sourceDatabaseName];

                // Progress is published with status ScriptOwnership before the first step runs.
                progressEvent.Status = ScriptGenerationInternalStatus.ScriptOwnership;
                progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                _migrationContext.Monitor.ScriptGenerationProgressObservers.ForEach(o => o.OnNext(progressEvent));

                // step 1: script members for user defined roles
                _logger.Log(new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Adding members to user defined roles started *****/"));

                // Look at role memberships for user defined roles.
                string userDefinedRolesScript = AddMembersToUserDefinedRoles(sourceServer, sourceDatabase, targetConnection, targetDatabaseName, externalDomainName, schemaObjects, progressEvent);
                if (!string.IsNullOrEmpty(userDefinedRolesScript))
                {
                    finalScriptBuilder.AppendLine(userDefinedRolesScript);
                }

                _logger.Log(new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Adding members to user defined roles finished *****/"));
                _logger.Log(new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Adding members to fixed database roles started *****/"));

                // step 2: script members for fixed database roles
                string fixedDatabaseRolesScript = await AddMembersToFixedDatabaseRoles(sourceServer, sourceDatabase, sourceConnection.SqlConnection, externalDomainName, schemaObjects, progressEvent, cancellationToken);
                if (!string.IsNullOrEmpty(fixedDatabaseRolesScript))
                {
                    finalScriptBuilder.AppendLine(fixedDatabaseRolesScript);
                }

                _logger.Log(new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Adding members to fixed database roles finished *****/"));
                _logger.Log(new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Scripting database level permission started *****/"));

                // step 3: database level permission
                string databaseLevelPermissionString = ScriptDatabaseLevelPermissions(sourceDatabase, externalDomainName, schemaObjects, progressEvent);
                if (!string.IsNullOrEmpty(databaseLevelPermissionString))
                {
                    finalScriptBuilder.AppendLine(databaseLevelPermissionString);
                }

                _logger.Log(new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Scripting database level permission finished *****/"));
                _logger.Log(new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Scripting object ownership started *****/"));

                // step 4: object ownership
                string objectOwnershipString = ScriptObjectOwnership(sourceServer, sourceDatabase, externalDomainName, schemaObjects, progressEvent);
                if (!string.IsNullOrEmpty(objectOwnershipString))
                {
                    finalScriptBuilder.AppendLine(objectOwnershipString);
                }

                _logger.Log(new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Scripting object ownership finished *****/"));
            }
            catch (Exception)
            {
                throw;
            }

            return finalScriptBuilder.ToString();
        }

        /// <summary>
        /// Scripts user defined database role members for user defined database roles.
        /// </summary>
        /// <param name="sourceServer">The source smo server</param>
        /// <param name="sourceDatabase">The source smo database in the source server</param>
        /// <param name="targetConnection">Connection info for the target database</param>
        /// <param name="targetDatabaseName">The target database name</param>
        /// <param name="externalDomainName">Text for an external domain name</param>
        /// <param name="schemaObjects">List of schema objects</param>
        /// <returns>The script to add users to user defined database roles</returns>
        private string AddMembersToUserDefinedRoles(
            Server sourceServer,
            Database sourceDatabase,
            ISqlConnector targetConnection,
            string targetDatabaseName,
            string externalDomainName,
            IEnumerable<ISchemaMigrationObjectInfo> schemaObjects,
            IScriptGenerationProgressEvent progressEvent)
        {
            IEnumerable<ISchemaMigrationObjectInfo> databaseRoleList = schemaObjects.Where(
               obj => obj.ObjectType == DatabaseObjectType.DatabaseRole && obj.IsSelectedForMigration && obj.Eligibility.IsEligibleForMigration);

            if (!databaseRoleList.Any())
            {
                return string.Empty;
            }

            var resultScript = new StringBuilder();

            try
            {
                // The target is opened through a separate SMO server object, which is used only to
                // read the users and roles that already exist there.
                Server targetServer = _smoObjectCreator.GetSmoAzureDbServerObject(targetConnection);
                Database targetDatabase = targetServer.Databases[targetDatabaseName];

                // Each set uses its own database's collation sensitivity. Source names and target
                // names are compared under different rules.
                StringComparer sourceDatabaseStringComparer = sourceDatabase.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
                StringComparer targetDatabaseStringComparer = targetDatabase.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

                var principalsSelectedForMigration = new HashSet<string>(sourceDatabaseStringComparer);
                var principalsOnTarget = new HashSet<string>(targetDatabaseStringComparer);

                foreach (ISchemaMigrationObjectInfo principalInfo in schemaObjects.Where(
                    obj => obj.ObjectType == DatabaseObjectType.User || obj.ObjectType == DatabaseObjectType.DatabaseRole || obj.ObjectType == DatabaseObjectType.ApplicationRole))
                {
                    // As with the role list above, only a member that is selected and eligible
                    // counts as migrated.
                    if (principalInfo.IsSelectedForMigration && principalInfo.Eligibility.IsEligibleForMigration && !principalsSelectedForMigration.Contains(principalInfo.ObjectName))
                    {
                        principalsSelectedForMigration.Add(principalInfo.ObjectName);
                    }
                }

                // Users, roles and application roles on the target share one name set. A name
                // clash between kinds is treated as existing.
                foreach (User targetUser in targetDatabase.Users)
                {
                    if (!principalsOnTarget.Contains(targetUser.Name))
                    {
                        principalsOnTarget.Add(targetUser.Name);
                    }
                }

                foreach (DatabaseRole targetRole in targetDatabase.Roles)
                {
                    if (!principalsOnTarget.Contains(targetRole.Name))
                    {
                        principalsOnTarget.Add(targetRole.Name);
                    }
                }

                foreach (ApplicationRole targetApplicationRole in targetDatabase.ApplicationRoles)
                {
                    if (!principalsOnTarget.Contains(targetApplicationRole.Name))
                    {
                        principalsOnTarget.Add(targetApplicationRole.Name);
                    }
                }

                foreach (ISchemaMigrationObjectInfo roleInfo in databaseRoleList)
                {
                    try
                    {
                        var scriptHeaderBuilder = new StringBuilder();

                        // EnumMembers returns names, which can be users or roles. Only users are
                        // looked up for renaming, and roles keep their source name.
                        foreach (var memberName in sourceDatabase.Roles[roleInfo.ObjectName].EnumMembers())
                        {
                            var userOrRoleNameOnTarget = memberName;

                            var userInSourceDatabase = sourceDatabase.Users[memberName];

                            // A member that is not a user, such as a nested role, falls through
                            // with its source name unchanged.
                            if (userInSourceDatabase != null)
                            {
                                // With no external domain, the source user name is used as is and
                                // no Windows login rewriting happens.
                                userOrRoleNameOnTarget = string.IsNullOrWhiteSpace(externalDomainName)
                                                             ? userInSourceDatabase.Name
                                                             : GetUserNameUsedOnTarget(userInSourceDatabase.Name, userInSourceDatabase.Login, sourceServer.Name, externalDomainName, userInSourceDatabase.LoginType);
                            }

                            // Only add members that are migrated or that already exist on the target.
                            if (principalsSelectedForMigration.Contains(memberName) || principalsOnTarget.Contains(userOrRoleNameOnTarget))
                            {
                                string alterRoleAddMemberTemplateStatement = string.Format(CultureInfo.InvariantCulture, AlterRoleAddMemberTemplate, QuoteIdentifier(roleInfo.ObjectName), QuoteIdentifier(userOrRoleNameOnTarget));
                                scriptHeaderBuilder.AppendLine(alterRoleAddMemberTemplateStatement);
                                scriptHeaderBuilder.AppendLine(BatchTerminator);

                                _logger.Log(new ScriptingObjectsTelemetryEvent(roleInfo.DatabaseObjectFullName, TelemetryScope.Info, null));

                                progressEvent.ScriptedCount++;
                                progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                                _migrationContext.Monitor.ScriptGenerationProgressObservers.ForEach(o => o.OnNext(progressEvent));
                            }
                        }

                        // The role header is prepended only when at least one member passed the
                        // filter, so roles with no qualifying members add nothing to the script.
                        if (scriptHeaderBuilder.Length > 0)
                        {
                            scriptHeaderBuilder.Insert(0, _scriptFormatter.FormatAddMembersToUserDefinedRoleHeader(roleInfo.ObjectName) + Environment.NewLine);
                        }

                        resultScript.Append(scriptHeaderBuilder);
                    }
                    catch (Exception sqlException)
                    {
                        string errorMessage = _scriptFormatter.FormatScriptingError(sqlException) + Environment.NewLine;

                        _logger.Log(new ScriptingObjectsTelemetryEvent(roleInfo.DatabaseObjectFullName, TelemetryScope.Error, errorMessage));

                        progressEvent.ScriptedFailureCount++;
                        progressEvent.Errors.Add(errorMessage);
                        progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                        _migrationContext.Monitor.ScriptGenerationProgressObservers.ForEach(o => o.OnNext(progressEvent));

                        resultScript.AppendLine(errorMessage);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return resultScript.ToString();
        }

        /// <summary>
        /// Scripts user defined database role members for fixed database roles e.g. dbo, db_datareader.
        /// </summary>
        /// <param name="sourceServer">The source smo server</param>
        /// <param name="sourceDatabase">The source smo database in the source server</param>
        /// <param name="sourceConnection">A connection to the source server.</param>
        /// <param name="externalDomainName">Text for an external domain name</param>
        /// <param name="schemaObjects">List of schema objects</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>The script to add members to fixed database roles</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2007:ConfigureAwaitOnAllTasks", Justification = "Observers may have context.")]
        private async Task<string> AddMembersToFixedDatabaseRoles(
            Server sourceServer,
            Database sourceDatabase,
            DbConnection sourceConnection,
            string externalDomainName,
            IEnumerable<ISchemaMigrationObjectInfo> schemaObjects,
            IScriptGenerationProgressEvent progressEvent,
            CancellationToken cancellationToken)
        {
            IEnumerable<ISchemaMigrationObjectInfo> principalInDatabasesList = schemaObjects.Where(
                obj => obj.IsSelectedForMigration && obj.Eligibility.IsEligibleForMigration
                && (obj.ObjectType == DatabaseObjectType.User || obj.ObjectType == DatabaseObjectType.ApplicationRole || obj.ObjectType == DatabaseObjectType.DatabaseRole));

            if (!principalInDatabasesList.Any())
            {
                return string.Empty;
            }

            var resultScript = new StringBuilder();

            try
            {
                foreach (ISchemaMigrationObjectInfo memberInfo in principalInDatabasesList)
                {
                    try
                    {
                        using (DbCommand sqlCommand = sourceConnection.CreateCommand())
                        {
                            sqlCommand.CommandText = SelectFixedDatabaseRolesForPrincipalQueryText;
                            // The principal name is passed as a parameter rather than spliced into
                            // the SQL text.
                            sqlCommand.AddParameter("principal_name", memberInfo.ObjectName);

                            IList<string> fixedDatabaseRoles = await LoadFixedDatabaseRolesForPrincipal(sqlCommand, cancellationToken);

                            var memberName = memberInfo.ObjectName;

                            // Only users are renamed. Roles and application roles keep their
                            // source name.
                            if (memberInfo.ObjectType == DatabaseObjectType.User)
                            {
                                // This indexer is not null-checked here, unlike in step 1. A
                                // missing user makes the dereference throw, and the catch below
                                // records it as a per-member error.
                                var userInSourceDatabase = sourceDatabase.Users[memberName];

                                memberName = string.IsNullOrWhiteSpace(externalDomainName)
                                                 ? userInSourceDatabase.Name
                                                 : GetUserNameUsedOnTarget(userInSourceDatabase.Name, userInSourceDatabase.Login, sourceServer.Name, externalDomainName, userInSourceDatabase.LoginType);
                            }

                            // The header is written only when there is at least one role, so
                            // principals with no fixed roles add nothing.
                            if (fixedDatabaseRoles.Any())
                            {
                                resultScript.AppendLine(_scriptFormatter.FormatAddMemberToFixedDatabaseRolesHeader(memberName));
                            }

                            foreach (string fixedRoleName in fixedDatabaseRoles)
                            {
                                string alterRoleAddMemberTemplateStatement =
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        AlterRoleAddMemberTemplate,
                                        QuoteIdentifier(fixedRoleName),
                                        QuoteIdentifier(memberName));

                                resultScript.AppendLine(alterRoleAddMemberTemplateStatement);
                                resultScript.AppendLine(BatchTerminator);

                                _logger.Log(new ScriptingObjectsTelemetryEvent(fixedRoleName, TelemetryScope.Info, null));
                            }

                            // Progress counts one unit per ALTER ROLE statement, and a single
                            // report is made per principal.
                            progressEvent.ScriptedCount += fixedDatabaseRoles.Count;
                            progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                            _migrationContext.Monitor.ScriptGenerationProgressObservers.ForEach(o => o.OnNext(progressEvent));
                        }
                    }
                    catch (Exception sqlException)
                    {
                        string errorMessage = _scriptFormatter.FormatScriptingError(sqlException) + Environment.NewLine;

                        _logger.Log(new ScriptingObjectsTelemetryEvent(memberInfo.DatabaseObjectFullName, TelemetryScope.Error, errorMessage));

                        progressEvent.ScriptedFailureCount++;
                        progressEvent.Errors.Add(errorMessage);
                        progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                        _migrationContext.Monitor.ScriptGenerationProgressObservers.ForEach(o => o.OnNext(progressEvent));

                        resultScript.AppendLine(errorMessage);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return resultScript.ToString();
        }

        /// <summary>
        /// Scripts the ownership of the selected objects.
        /// </summary>
        /// <param name="sourceServer">The source smo server</param>
        /// <param name="sourceDatabase">The source smo database in the source server</param>
        /// <param name="externalDomainName">Text for an external domain name</param>
        /// <param name="schemaObjects">List of schema objects</param>
        /// <returns>Script to assign user to object</returns>
        private string ScriptObjectOwnership(
            Server sourceServer,
            Database sourceDatabase,
            string externalDomainName,
            IEnumerable<ISchemaMigrationObjectInfo> schemaObjects,
            IScriptGenerationProgressEvent progressEvent)
        {
            IEnumerable<ISchemaMigrationObjectInfo> objOwnershipList = schemaObjects.Where(obj =>
                obj.IsSelectedForMigration && obj.Eligibility.IsEligibleForMigration);

            if (!objOwnershipList.Any())
            {
                return string.Empty;
            }

            var resultScript = new StringBuilder();

            try
            {
                foreach (ISchemaMigrationObjectInfo schemaObject in objOwnershipList)
                {
                    try
                    {
                        DateTimeOffset nowTime = DateTimeOffset.UtcNow;

                        // Reports progress every 30 seconds if there are long running queries inside the loop
                        if (nowTime.Subtract(progressEvent.LastReportTimestamp).TotalSeconds > 30)
                        {
                            progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                            _migrationContext.Monitor.ScriptGenerationProgressObservers.ForEach(o => o.OnNext(progressEvent));
                        }

                        // The URN is resolved against the source server. A stale or bad URN
                        // throws, and the catch below turns that into an error line for this
                        // object only.
                        SqlSmoObject smoObject = sourceServer.GetSmoObject(new Urn(schemaObject.UrnString));

                        // Objects whose owner is their schema are skipped, so ownership flows from
                        // the schema and no explicit ALTER AUTHORIZATION is emitted for them.
                        if (smoObject.IsSupportedProperty("IsSchemaOwned") && (bool)smoObject.Properties["IsSchemaOwned"].Value)
                        {
                            // *** IMPORTANT ***
                            // Do not try to ALTER AUTHORIZATION ON SCHEMA because that DDL will execute successfully and
                            // SSDT will fail to build because of a violation in the database model because the authorization is ambiguous
                            // because you have added both the DDL statement to change authorization of a schema and also the DDL to change the authorization
                            // of an object contained within the schema.
                            continue;
                        }

                        // script owner if the object is not schema owned
                        if (smoObject.IsSupportedProperty("Owner"))
                        {
                            var alterAuthorizationStatement = new AlterAuthorizationStatement();
                            // The owner name is mapped to the target name the same way grantees
                            // are. dbo and names that are not users stay as they are, only
                            // bracket-quoted.
                            alterAuthorizationStatement.PrincipalName = GetSecurityPrincipalIdentifier(smoObject.Properties["Owner"].Value.ToString(), sourceDatabase, externalDomainName);
                            alterAuthorizationStatement.SecurityTargetObject = GetDacFxSecurityTargetObject(schemaObject.ObjectType, schemaObject.SchemaName, schemaObject.ObjectName);

                            var dacfxScript = SqlScriptDomHelper.GetScript(alterAuthorizationStatement);
                            resultScript.AppendLine(dacfxScript);
                            resultScript.AppendLine(BatchTerminator);

                            _logger.Log(new ScriptingObjectsTelemetryEvent(dacfxScript, TelemetryScope.Info, null));

                            progressEvent.ScriptedCount++;
                            progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                            _migrationContext.Monitor.ScriptGenerationProgressObservers.ForEach(o => o.OnNext(progressEvent));
                        }
                    }
                    catch (Exception sqlException)
                    {
                        string errorMessage = _scriptFormatter.FormatScriptingError(sqlException) + Environment.NewLine;

                        _logger.Log(new ScriptingObjectsTelemetryEvent(schemaObject.DatabaseObjectFullName, TelemetryScope.Error, errorMessage));

                        resultScript.AppendLine(errorMessage);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            if (resultScript.Length > 0)
            {
                // The header is added only if something was written, errors included. An
                // all-schema-owned selection returns an empty string.
                resultScript.Insert(0,
                                     _scriptFormatter.FormatRestoreObjectOwnershipHeader() +
                                     Environment.NewLine);
            }

            return resultScript.ToString();
        }

        /// <summary>
        /// Scripts database level permissions: GRANT, GRANT WITH GRANT OPTION, DENY
        /// </summary>
        /// <param name="sourceDatabase">The source smo database in the source server</param>
        /// <param name="targetExternalDomainName">Text for an external domain name</param>
        /// <param name="collectedObjects">The list of collected objects.</param>
        /// <returns>Script to preform GRANT, GRANT WITH GRANT OPTION, DENY</returns>
        private string ScriptDatabaseLevelPermissions(Database sourceDatabase, string targetExternalDomainName, IEnumerable<ISchemaMigrationObjectInfo> collectedObjects, IScriptGenerationProgressEvent progressEvent)
        {
            List<ISchemaMigrationObjectInfo> principalInDatabasesList = collectedObjects.Where(obj =>
                   obj.IsSelectedForMigration && obj.Eligibility.IsEligibleForMigration
                   && (obj.ObjectType == DatabaseObjectType.User || obj.ObjectType == DatabaseObjectType.DatabaseRole || obj.ObjectType == DatabaseObjectType.ApplicationRole)).ToList();

            if (!principalInDatabasesList.Any())
            {
                return string.Empty;
            }

            var resultScript = new StringBuilder();

            try
            {
                StringComparer sourceDatabaseStringComparer = sourceDatabase.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
                var permissionsStatementDictionary = new Dictionary<string, SecurityStatement>(sourceDatabaseStringComparer);
                var permissionsDependencyGraph = new DirectedGraph<string>(sourceDatabaseStringComparer);
                foreach (ISchemaMigrationObjectInfo objectInfo in principalInDatabasesList)
                {
                    try
                    {
                        // Database permissions are processed before object permissions for each
                        // principal. Output order still comes from the graph sort, not from this
                        // loop.
                        foreach (DatabasePermissionInfo permInfo in sourceDatabase.EnumDatabasePermissions(objectInfo.ObjectName))
                        {
                            ProcessPermission(permissionsStatementDictionary, permissionsDependencyGraph, permInfo, sourceDatabase, targetExternalDomainName);
                        }

                        foreach (ObjectPermissionInfo permInfo in sourceDatabase.EnumObjectPermissions(objectInfo.ObjectName))
                        {
                            ProcessPermission(permissionsStatementDictionary, permissionsDependencyGraph, permInfo, sourceDatabase, targetExternalDomainName);
                        }
                    }
                    catch (Exception sqlException)
                    {
                        string errorMessage = _scriptFormatter.FormatScriptingError(sqlException) + Environment.NewLine;

                        _logger.Log(new ScriptingObjectsTelemetryEvent(objectInfo.DatabaseObjectFullName, TelemetryScope.Error, errorMessage));

                        resultScript.AppendLine(errorMessage);
                    }
                }

                // Statements are scripted only after every principal is gathered, so dependencies
                // across principals can be ordered.
                ScriptPermissions(permissionsStatementDictionary, permissionsDependencyGraph, progressEvent, resultScript);

                // Any error lines appended above also trigger the header.
                if (resultScript.Length > 0)
                {
                    resultScript.Insert(0,
                                         _scriptFormatter.FormatDatabaseLevelPermissionsHeader() +
                                         Environment.NewLine);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return resultScript.ToString();
        }

        /// <summary>
        /// Scripts permissions from the permissionsStatementDictionary in the correct order specified by the permissionsDependencyGraph.
        /// </summary>
        /// <param name="permissionsStatementDictionary">map from string quantifier to Securitystatement</param>
        /// <param name="permissionsDependencyGraph">Graph denoting dependencies between the permissions</param>
        /// <param name="progressEvent">Progress of the operation</param>
        /// <param name="result">parameter to which we write the scripted statements</param>
        private void ScriptPermissions(
            Dictionary<string, SecurityStatement> permissionsStatementDictionary,
            DirectedGraph<string> permissionsDependencyGraph,
            IScriptGenerationProgressEvent progressEvent,
            StringBuilder result)
        {
            // The sort order is the order of the emitted GRANT and DENY statements. Dependencies
            // come from AddDependency edges, grantor before grantee.
            string[] sortedPermissions = permissionsDependencyGraph.TopologicalSort();
            foreach (string permission in sortedPermissions)
            {
                // Grantor-only vertices have no statement in the dictionary. They exist to order
                // the graph and are skipped here.
                if (permissionsStatementDictionary.ContainsKey(permission))
                {
                    string scriptString = SqlScriptDomHelper.GetScript(permissionsStatementDictionary[permission]);

                    result.AppendLine(scriptString);
                    result.AppendLine(BatchTerminator);

                    _logger.Log(new ScriptingObjectsTelemetryEvent(scriptString, TelemetryScope.Info, null));

                    progressEvent.ScriptedCount++;
                    progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                    _migrationContext.Monitor.ScriptGenerationProgressObservers.ForEach(o => o.OnNext(progressEvent));
                }
            }
        }

        /// <summary>
        /// Creates a GRANT, GRANT WITH GRANT OPTION or DENY statement for the given object permission and adds it to the permissionsStatementDictionary
        /// and permissionsDependencyGraph.
        /// </summary>
        /// <param name="permissionsStatementDictionary">map from string quantifier to Securitystatement</param>
        /// <param name="permissionsDependencyGraph">Graph denoting dependencies between the permissions</param>
        /// <param name="objectPermInfo">Permission information for a particular database or object.</param>
        /// <param name="sourceDatabase">The source database object.</param>
        /// <param name="targetExternalDomainName">The target external domain.</param>
        private void ProcessPermission(
            Dictionary<string, SecurityStatement> permissionsStatementDictionary,
            DirectedGraph<string> permissionsDependencyGraph,
            ObjectPermissionInfo objectPermInfo,
            Database sourceDatabase,
            string targetExternalDomainName)
        {
            SecurityStatement permissionStatement;

            switch (objectPermInfo.PermissionState)
            {
                case PermissionState.Grant:
                    permissionStatement = ConstructGrantStatement(objectPermInfo, sourceDatabase, targetExternalDomainName);
                    break;
                case PermissionState.GrantWithGrant:
                    permissionStatement = ConstructGrantStatement(objectPermInfo, sourceDatabase, targetExternalDomainName);
                    break;
                case PermissionState.Deny:
                    permissionStatement = ConstructDenyStatement(objectPermInfo, sourceDatabase, targetExternalDomainName);
                    break;
                // REVOKE and any other state throws. The caller records it as an error for the
                // whole principal and skips that principal's remaining permissions.
                default:
                    // Revoke is not supported because it would mean that we might only be able to partially migrate a database.
                    throw new Exception(string.Format(CultureInfo.InvariantCulture, "Migrating permissions of state {0} is not supported.", objectPermInfo.PermissionState));
            }

            AddDependency(permissionsStatementDictionary, permissionsDependencyGraph, permissionStatement);
        }

        /// <summary>
        /// Creates a GRANT, GRANT WITH GRANT OPTION or DENY statement for the given database permission and adds it to the permissionsStatementDictionary
        /// and permissionsDependencyGraph.
        /// </summary>
        /// <param name="permissionsStatementDictionary">map from string quantifier to Securitystatement</param>
        /// <param name="permissionsDependencyGraph">Graph denoting dependencies between the permissions</param>
        /// <param name="databasePermInfo">Permission information for a particular database or object.</param>
        /// <param name="sourceDatabase">The source database object.</param>
        /// <param name="targetExternalDomainName">The target external domain.</param>
        private void ProcessPermission(
            Dictionary<string, SecurityStatement> permissionsStatementDictionary,
            DirectedGraph<string> permissionsDependencyGraph,
            DatabasePermissionInfo databasePermInfo,
            Database sourceDatabase,
            string targetExternalDomainName)
        {
            SecurityStatement permissionStatement;

            switch (databasePermInfo.PermissionState)
            {
                case PermissionState.Grant:
                    permissionStatement = ConstructGrantStatement(databasePermInfo, sourceDatabase, targetExternalDomainName);
                    break;
                case PermissionState.GrantWithGrant:
                    permissionStatement = ConstructGrantStatement(databasePermInfo, sourceDatabase, targetExternalDomainName);
                    break;
                case PermissionState.Deny:
                    permissionStatement = ConstructDenyStatement(databasePermInfo, sourceDatabase, targetExternalDomainName);
                    break;
                default:
                    // Revoke is not supported because it would mean that we might only be able to partially migrate a database.
                    throw new Exception(string.Format(CultureInfo.InvariantCulture, "Migrating permissions of state {0} is not supported.", databasePermInfo.PermissionState));
            }

            AddDependency(permissionsStatementDictionary, permissionsDependencyGraph, permissionStatement);
        }

        /// <summary>
        /// Constructs a GRANT/GRANT WITH GRANT OPTION statement according to the supplied permission (that has the PermissionType of ObjectPermissionInfo).
        /// </summary>
        /// <param name="objectPermInfo">Permission information for a particular database or object.</param>
        /// <param name="sourceDatabase">The source database object.</param>
        /// <param name="targetExternalDomainName">The target external domain.</param>
        /// <returns>The grant statement object</returns>
        private GrantStatement ConstructGrantStatement(ObjectPermissionInfo objectPermInfo, Database sourceDatabase, string targetExternalDomainName)
        {
            var grantStatement = new GrantStatement();
            grantStatement.Permissions.Add(GetDacFxPermissionObject(objectPermInfo.PermissionType.ToString()));
            grantStatement.SecurityTargetObject = GetDacFxSecurityTargetObject(objectPermInfo.ColumnName, objectPermInfo.ObjectClass, objectPermInfo.ObjectSchema, objectPermInfo.ObjectName);
            grantStatement.Principals.Add(GetTargetSecurityPrincipal(objectPermInfo.Grantee, objectPermInfo.GranteeType, sourceDatabase, targetExternalDomainName));
            // GRANT WITH GRANT OPTION differs from GRANT only by this flag. It is not part of the
            // dedup key.
            grantStatement.WithGrantOption = objectPermInfo.PermissionState == PermissionState.GrantWithGrant;
            // The AS clause names the grantor. AddDependency uses it to order this statement after
            // the grantor's own matching grant.
            grantStatement.AsClause = GetTargetSecurityPrincipalIdentifier(objectPermInfo.Grantor, objectPermInfo.GrantorType, sourceDatabase, targetExternalDomainName);
            return grantStatement;
        }

        /// <summary>
        /// Constructs a GRANT/GRANT WITH GRANT OPTION statement according to the supplied permission (that has the PermissionType of DatabasePermissionInfo).
        /// </summary>
        /// <param name="databasePermInfo">Permission information for a particular database or object.</param>
        /// <param name="sourceDatabase">The source database object.</param>
        /// <param name="targetExternalDomainName">The target external domain.</param>
        /// <returns>The grant statement object</returns>
        private GrantStatement ConstructGrantStatement(DatabasePermissionInfo databasePermInfo, Database sourceDatabase, string targetExternalDomainName)
        {
            var grantStatement = new GrantStatement();
            // Database-level grants have no target object, which makes the statement apply to the
            // current database.
            grantStatement.Permissions.Add(GetDacFxPermissionObject(databasePermInfo.PermissionType.ToString()));
            grantStatement.Principals.Add(GetTargetSecurityPrincipal(databasePermInfo.Grantee, databasePermInfo.GranteeType, sourceDatabase, targetExternalDomainName));
            grantStatement.WithGrantOption = databasePermInfo.PermissionState == PermissionState.GrantWithGrant;
            grantStatement.AsClause = GetTargetSecurityPrincipalIdentifier(databasePermInfo.Grantor, databasePermInfo.GrantorType, sourceDatabase, targetExternalDomainName);
            return grantStatement;
        }

        /// <summary>
        /// Constructs a DENY statement according to the supplied permission (that has the PermissionType of ObjectPermissionInfo).
        /// </summary>
        /// <param name="objectPermInfo">Permission information for a particular database or object.</param>
        /// <param name="sourceDatabase">The source database object.</param>
        /// <param name="targetExternalDomainName">The target external domain.</param>
        /// <returns>The deny statement object</returns>
        private DenyStatement ConstructDenyStatement(ObjectPermissionInfo objectPermInfo, Database sourceDatabase, string targetExternalDomainName)
        {
            var denyStatement = new DenyStatement();
            denyStatement.Permissions.Add(GetDacFxPermissionObject(objectPermInfo.PermissionType.ToString()));
            denyStatement.SecurityTargetObject = GetDacFxSecurityTargetObject(objectPermInfo.ColumnName, objectPermInfo.ObjectClass, objectPermInfo.ObjectSchema, objectPermInfo.ObjectName);
            denyStatement.Principals.Add(GetTargetSecurityPrincipal(objectPermInfo.Grantee, objectPermInfo.GranteeType, sourceDatabase, targetExternalDomainName));
            denyStatement.AsClause = GetTargetSecurityPrincipalIdentifier(objectPermInfo.Grantor, objectPermInfo.GrantorType, sourceDatabase, targetExternalDomainName);
            return denyStatement;
        }

        /// <summary>
        /// Constructs a DENY statement according to the supplied permission (that has the PermissionType of DatabasePermissionInfo).
        /// </summary>
        /// <param name="databasePermInfo">Permission information for a particular database or object.</param>
        /// <param name="sourceDatabase">The source database object.</param>
        /// <param name="targetExternalDomainName">The target external domain.</param>
        /// <returns>The deny statement object</returns>
        private DenyStatement ConstructDenyStatement(DatabasePermissionInfo databasePermInfo, Database sourceDatabase, string targetExternalDomainName)
        {
            var denyStatement = new DenyStatement();
            denyStatement.Permissions.Add(GetDacFxPermissionObject(databasePermInfo.PermissionType.ToString()));
            denyStatement.Principals.Add(GetTargetSecurityPrincipal(databasePermInfo.Grantee, databasePermInfo.GranteeType, sourceDatabase, targetExternalDomainName));
            denyStatement.AsClause = GetTargetSecurityPrincipalIdentifier(databasePermInfo.Grantor, databasePermInfo.GrantorType, sourceDatabase, targetExternalDomainName);
            return denyStatement;
        }

        /// <summary>
        /// Adds the security statement to the permissionsStatementDictionary and permissionsDependencyGraph based on the
        /// following rule. If the grantee or grantor is not present then 
        /// add it, and add the edge from the grantor to grantee in the dependency graph.
        /// </summary>
        /// <param name="permissionsStatementDictionary">map from string quantifier to Securitystatement</param>
        /// <param name="permissionsDependencyGraph">Graph denoting dependencies between the permissions</param>
        /// <param name="statement">SecurityStatement that needs to be added</param>
        private void AddDependency(Dictionary<string, SecurityStatement> permissionsStatementDictionary, DirectedGraph<string> permissionsDependencyGraph, SecurityStatement statement)
        {
            // The key joins the statement kind, permission, target and grantee. GRANT and DENY of
            // the same permission to the same principal therefore get different keys, while a
            // repeated identical permission collapses into one entry.
            string granteePerm = GetStringUniquifier(statement, statement.Principals.First().Identifier);
            // The grantor key is built from the same statement with the AS principal swapped in.
            // The edge then points from "this statement issued by the grantor" to "this statement
            // issued to the grantee", so a grant the grantor must already hold is scripted before
            // the grant it passes on.
            string grantor = GetStringUniquifier(statement, statement.AsClause);

            // The first statement seen for a key wins. Later duplicates only add vertices and
            // edges and are never scripted a second time.
            if (!permissionsStatementDictionary.ContainsKey(granteePerm))
            {
                permissionsStatementDictionary.Add(granteePerm, statement);
            }

            if (!permissionsDependencyGraph.Vertices.Contains(granteePerm))
            {
                permissionsDependencyGraph.AddVertex(granteePerm);
            }

            if (!permissionsDependencyGraph.Vertices.Contains(grantor))
            {
                permissionsDependencyGraph.AddVertex(grantor);
            }

            // When grantor and grantee are the same principal this adds a self-edge. The graph's
            // topological sort decides how such a self-loop and any other cycle are handled.
            permissionsDependencyGraph.AddEdge(grantor, granteePerm);
        }

        /// <summary>
        /// This function will return the string uniquifier of a security statement that should be used as the key in the permissionsDictionary and 
        /// permissionsDependencyGraph
        /// </summary>
        /// <param name="statement">Security Statement</param>
        /// <param name="principal">Principal String for the statement</param>
        /// <returns>Returns uniquifier string.</returns>
        private string GetStringUniquifier(SecurityStatement statement, Identifier principal)
        {
            if (statement == null)
            {
                throw new ArgumentNullException("statement");
            }

            var result = new StringBuilder();
            // The full CLR type name is added, so GrantStatement and DenyStatement keys never
            // collide. WITH GRANT OPTION is not part of the key, so a plain GRANT and a GRANT WITH
            // GRANT OPTION for the same permission share one key.
            result.Append(statement.GetType().ToString());

            foreach (Permission permission in statement.Permissions)
            {
                foreach (Identifier permissionId in permission.Identifiers)
                {
                    result.Append(permissionId.Value);
                }
            }

            // Database-level statements have no target object. Their key is made only of the kind,
            // the permission and the principal.
            if (statement.SecurityTargetObject != null)
            {
                foreach (Identifier column in statement.SecurityTargetObject.Columns)
                {
                    result.Append(column.Value);
                }

                result.Append(statement.SecurityTargetObject.ObjectKind.ToString());

                foreach (Identifier objectName in statement.SecurityTargetObject.ObjectName.MultiPartIdentifier.Identifiers)
                {
                    result.Append(objectName.Value);
                }
            }

            // The principal value is already bracket-quoted by QuoteIdentifier. Keys therefore
            // compare quoted names, using the dictionary's source-case comparer.
            result.Append(principal.Value);

            return result.ToString();
        }

        /// <summary>
        /// Returns the target permission object to be used by the DacFx model given the name of a permission.
        /// </summary>
        /// <param name="permissionName">Name of the permission.</param>
        /// <returns>Returns the target permission object to be used by the DacFx model</returns>
        private Permission GetDacFxPermissionObject(string permissionName)
        {
            var result = new Permission();
            result.Identifiers.Add(new Identifier() { Value = permissionName });
            return result;
        }

        /// <summary>
        /// Returns the target security target object to be used by the DacFx model given the smo column name, objectclass, object name and schema name.
        /// </summary>
        /// <param name="columnName">Name of the column this is optional frequently an empty string</param>
        /// <param name="objectClass">Class of the object.</param>
        /// <param name="schemaName">Name of the schema.</param>
        /// <param name="objectName">Name of the object.</param>
        /// <returns>Returns the target security target object to be used by the DacFx model</returns>
        private SecurityTargetObject GetDacFxSecurityTargetObject(string columnName, ObjectClass objectClass, string schemaName, string objectName)
        {
            var result = new SecurityTargetObject();
            if (!string.IsNullOrEmpty(columnName))
            {
                // Column-level permissions carry the quoted column. Empty means the whole object.
                result.Columns.Add(new Identifier() { Value = QuoteIdentifier(columnName) });
            }

            result.ObjectKind = GetDacFxSecurityObjectKindFromSmoObjectClass(objectClass);

            var multiPartId = new MultiPartIdentifier();

            // A blank schema gives a one-part name, which is used for database-scoped objects such
            // as schemas, roles and certificates.
            if (!string.IsNullOrWhiteSpace(schemaName))
            {
                multiPartId.Identifiers.Add(new Identifier() { Value = QuoteIdentifier(schemaName) });
            }

            multiPartId.Identifiers.Add(new Identifier() { Value = QuoteIdentifier(objectName) });

            result.ObjectName = new SecurityTargetObjectName() { MultiPartIdentifier = multiPartId };
            return result;
        }

        /// <summary>
        /// Returns the target security principal to be used by the DacFx model given the smo security principal.
        /// </summary>
        /// <param name="sourceGranteeName">Source grantee name.</param>
        /// <param name="sourceGranteeType">The type of grantee in the source database (user, role, etc.).</param>
        /// <param name="sourceDatabase">The source database object.</param>
        /// <param name="targetExternalDomainName">The target external domain.</param>
        /// <returns>Returns the target security principal to be used by the DacFx model</returns>
        private SecurityPrincipal GetTargetSecurityPrincipal(string sourceGranteeName, Microsoft.SqlServer.Management.Smo.PrincipalType sourceGranteeType, Database sourceDatabase, string targetExternalDomainName)
        {
            var result = new SecurityPrincipal();
            result.PrincipalType = Microsoft.SqlServer.TransactSql.ScriptDom.PrincipalType.Identifier;
            result.Identifier = GetTargetSecurityPrincipalIdentifier(sourceGranteeName, sourceGranteeType, sourceDatabase, targetExternalDomainName);
            return result;
        }

        private Identifier GetTargetSecurityPrincipalIdentifier(string sourceGranteeName, Microsoft.SqlServer.Management.Smo.PrincipalType sourceGranteeType, Database sourceDatabase, string targetExternalDomainName)
        {
            string targetGranteeName = sourceGranteeName;

            StringComparison comparison = sourceDatabase.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            // dbo is never renamed. Other user grantees are looked up in the source database, and
            // a missing user makes the dereference throw.
            if (sourceGranteeType == Microsoft.SqlServer.Management.Smo.PrincipalType.User && !sourceGranteeName.Equals("dbo", comparison))
            {
                User granteeInSourceDatabase = sourceDatabase.Users[sourceGranteeName];

                // Unlike the role steps, renaming here runs even when the external domain is
                // blank. Windows users from another domain then become the bare account name.
                targetGranteeName = GetUserNameUsedOnTarget(sourceGranteeName, granteeInSourceDatabase.Login, sourceDatabase.Parent.Name, targetExternalDomainName, granteeInSourceDatabase.LoginType);
            }

            return new Identifier() { Value = QuoteIdentifier(targetGranteeName) };
        }

        /// <summary>
        /// Returns the target security object kind to be used by the DacFx model given the source SMO object class.
        /// </summary>
        /// <param name="smoObjectClass">The SMO object class.</param>
        /// <returns>Returns the target security object kind to be used by the DacFx model</returns>
        private SecurityObjectKind GetDacFxSecurityObjectKindFromSmoObjectClass(ObjectClass smoObjectClass)
        {
            var result = SecurityObjectKind.NotSpecified;
            // Classes without a mapping fall back to NotSpecified, the same as classes mapped to
            // it explicitly.
            if (ObjectClassSmoToDacFxMapping.ContainsKey(smoObjectClass))
            {
                result = ObjectClassSmoToDacFxMapping[smoObjectClass];
            }

            return result;
        }

        /// <summary>
        /// Returns the target identifier to be used by the DacFx model given the smo name and the database object.
        /// </summary>
        /// <param name="sourceOwnerName">Smo owner name (this would be a smo name).</param>
        /// <param name="sourceDatabase">Smo database the owner is located in.</param>
        /// <returns>Returns the target identifier to be used by the DacFx model</returns>
        private Identifier GetSecurityPrincipalIdentifier(string sourceOwnerName, Database sourceDatabase, string externalDomainName)
        {
            string result = sourceOwnerName;

            // A principal that is not a user, such as a role or application role, is not found
            // here and keeps its source name.
            User foundUser = sourceDatabase.Users[sourceOwnerName];
            StringComparison comparison = sourceDatabase.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (foundUser != null && !foundUser.Name.Equals("dbo", comparison))
            {
                result = GetUserNameUsedOnTarget(sourceOwnerName, foundUser.Login, sourceDatabase.Parent.Name, externalDomainName, foundUser.LoginType);
            }

            return new Identifier() { Value = QuoteIdentifier(result) };
        }

        /// <summary>
        /// Returns the target security target object to be used by the DacFx model given the smo urn object's type, parentname, schema, and name.
        /// </summary>
        /// <param name="objectType">The object type.</param>
        /// <param name="schemaName">The schema name.</param>
        /// <param name="objectName">The object name.</param>
        /// <returns>Returns the target security target object to be used by the DacFx model</returns>
        private SecurityTargetObject GetDacFxSecurityTargetObject(DatabaseObjectType objectType, string schemaName, string objectName)
        {
            var result = new SecurityTargetObject();

            result.ObjectKind = GetDacFxSecurityObjectKindFromDatabaseObjectType(objectType);

            var multiPartId = new MultiPartIdentifier();

            if (!string.IsNullOrWhiteSpace(schemaName))
            {
                multiPartId.Identifiers.Add(new Identifier() { Value = QuoteIdentifier(schemaName) });
            }

            multiPartId.Identifiers.Add(new Identifier() { Value = QuoteIdentifier(objectName) });

            result.ObjectName = new SecurityTargetObjectName() { MultiPartIdentifier = multiPartId };
            return result;
        }

        /// <summary>
        /// Returns the target security object kind to be used by the DacFx model given the source SMO object type.
        /// </summary>
        /// <param name="databaseObjectType">The database object type.</param>
        /// <returns>Returns the target security object kind to be used by the DacFx model</returns>
        private SecurityObjectKind GetDacFxSecurityObjectKindFromDatabaseObjectType(DatabaseObjectType databaseObjectType)
        {
            var result = SecurityObjectKind.NotSpecified;
            // Object types without a mapping fall back to NotSpecified.
            if (DatabaseObjectTypeToDacFxSecurityObjectKindMapping.ContainsKey(databaseObjectType))
            {
                result = DatabaseObjectTypeToDacFxSecurityObjectKindMapping[databaseObjectType];
            }

            return result;
        }

        /// <summary>
        /// Gets the name of the user on the target.
        /// Windows users whose domain differs from the source server get the account name and the external domain.
        /// Windows groups whose domain differs from the source server get the account name only.
        /// </summary>
        /// <param name="userName">Name of the user in the source database.</param>
        /// <param name="loginName">Source database user login information.</param>
        /// <param name="sourceServerName">Name of the source server.</param>
        /// <param name="externalDomainName">Text of the external domain.</param>
        /// <param name="loginType">Type of the the source database login.</param>
        /// <returns>A user name suitable for using on the target server.</returns>
        private string GetUserNameUsedOnTarget(string userName, string loginName, string sourceServerName, string externalDomainName, LoginType loginType)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException("userName");
            }

            if (string.IsNullOrEmpty(sourceServerName))
            {
                throw new ArgumentNullException("sourceServerName");
            }

            string targetUserName = userName;

            if (loginType == LoginType.WindowsUser || loginType == LoginType.WindowsGroup)
            {
                // The login is preferred over the user name. A user with no login falls back to
                // its own name for the domain check.
                string sourceUserLogin = string.IsNullOrEmpty(loginName) ? userName : loginName;
                // The split is limited to two parts, so "A\\B\\C" gives domain "A" here.
                // GetAccountName later splits without a limit and throws on it.
                string[] loginTokens = sourceUserLogin.Split(new char[] { '\\' }, 2);

                // Windows names without a backslash stay unchanged.
                if (loginTokens.Length == 2)
                {
                    var loginDomain = loginTokens[0];

                    // A login whose prefix equals the source server name is a local machine
                    // account and keeps its database user name. Only logins from other domains are
                    // renamed.
                    if (string.Compare(sourceServerName, loginDomain, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        if (loginType == LoginType.WindowsGroup)
                        {
                            // The convention for Azure AD groups is "name" and not "name@domain"
                            targetUserName = ConvertWindowsNameToExternalName(sourceUserLogin, null);
                        }
                        else
                        {
                            targetUserName = ConvertWindowsNameToExternalName(sourceUserLogin, externalDomainName);
                        }
                    }
                }
            }

            return targetUserName;
        }

        /// <summary>
        /// Converts Windows style names to the naming convention used by our services.
        /// </summary>
        /// <param name="windowsDomainName">A domain name of the form DOMAIN\NAME.</param>
        /// <param name="externalDomainName">The external domain name to use if there is one.</param>
        /// <returns>"NAME@externalDomainName", or "NAME" when no external domain name is given.</returns>
        public string ConvertWindowsNameToExternalName(string windowsDomainName, string externalDomainName = null)
        {
            if (string.IsNullOrEmpty(windowsDomainName))
            {
                throw new ArgumentNullException("windowsDomainName");
            }

            string externalName = string.Empty;
            string accountName = GetAccountName(windowsDomainName);

            if (string.IsNullOrWhiteSpace(externalDomainName))
            {
                externalName = accountName;
            }
            else
            {
                externalName = string.Format(CultureInfo.InvariantCulture, ExternalNameTemplate, accountName, externalDomainName);
            }

            return externalName;
        }

        /// <summary>
        /// Returns the part of windowsDomainName after the \\ separating domain and account.
        /// </summary>
        /// <param name="windowsDomainName">The account name.</param>
        /// <returns>The substring containing the characters to the right of the '\\'.</returns>
        private string GetAccountName(string windowsDomainName)
        {
            if (string.IsNullOrEmpty(windowsDomainName))
            {
                throw new ArgumentNullException("windowsDomainName");
            }

            // The split is not limited, so exactly one backslash is required. Zero or two or more
            // backslashes raise MalformedAccountNameException.
            string[] tokens = windowsDomainName.Split('\\');

            if (tokens.Length != 2)
            {
                throw new MalformedAccountNameException(windowsDomainName);
            }

            return tokens[1];
        }

        /// <summary>
        /// Finds fixed database role names to which the principal in the database connected to is mapped.
        /// </summary>
        /// <param name="dbCommand">The command to execute.</param>
        /// <param name="cancellationToken">The token to monitor for task cancellation requests.</param>
        /// <returns>List of fixed database roles.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2007:ConfigureAwaitOnAllTasks", Justification = "Observers may have context.")]
        private async Task<IList<string>> LoadFixedDatabaseRolesForPrincipal(DbCommand dbCommand, CancellationToken cancellationToken)
        {
            using (var sqlReader = await dbCommand.ExecuteReaderAsync(cancellationToken))
            {
                var fixedDatabaseRoleNames = new List<string>();
                // The column is looked up by the alias given in the query. Renaming that alias
                // breaks this lookup.
                int roleNameOrdinal = sqlReader.GetOrdinal("RoleName");

                while (await sqlReader.ReadAsync(cancellationToken))
                {
                    // GetString throws if RoleName is NULL. The role filter on DP1 makes role
                    // names non-null.
                    fixedDatabaseRoleNames.Add(sqlReader.GetString(roleNameOrdinal));
                }

                return fixedDatabaseRoleNames;
            }
        }

        /// <summary>
        /// Quotes a single identifier part for T-SQL. Callers pass one part at a time, and
        /// multi-part names are assembled from separate identifiers.
        /// </summary>
        private static string QuoteIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return string.Empty;
            }

            // Brackets the name and doubles every closing bracket inside it, so "a]b" becomes
            // "[a]]b]". Null, empty or whitespace input yields an empty string rather than "[]",
            // which leaves a blank name in the generated statement.
            return "[" + identifier.Replace("]", "]]") + "]";
        }
    }
}
