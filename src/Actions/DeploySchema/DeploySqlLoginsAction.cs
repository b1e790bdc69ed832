/*
 * Recreates source SQL logins on the target server through SMO and reports one result per
 * requested login. Execute first loads the target's existing SQL logins into a name set, which
 * follows the server's case sensitivity, and a SID set, then walks usersWithLoginsToMigrate in
 * order. A login whose name or SID already exists is reported as succeeded without being created.
 * Others go to MigrateSingleLogin, which creates the login with a random password that must be
 * changed and then disables it. A failure on one login is recorded in its result, and the loop
 * moves on to the next.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.DeplolySchema;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using MigrationSchemaResources = Microsoft.SqlServer.Migration.Schema.Resources;
using Microsoft.SqlServer.Migration.Schema.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using System.Data.SqlClient;
using System.Globalization;

namespace Microsoft.SqlServer.Migration.Schema.Actions.DeploySchema
{
    using Microsoft.SqlServer.Management.Smo;
    public class DeploySqlLoginsAction : IDeploySqlLoginsAction
    {
        /// <summary>
        /// Static, so one generator is shared by all instances and calls; it only feeds
        /// GenerateRandomPassword.
        /// </summary>
        private static readonly RNGCryptoServiceProvider RandomNumberGenerator = new RNGCryptoServiceProvider();
        private readonly ISmoObjectCreator _smoObjectCreator;
        private readonly ISchemaMigrationLogger _logger;

        public DeploySqlLoginsAction(ISchemaMigrationLogger logger = null)
        {
            _smoObjectCreator = new SmoObjectCreator();
            _logger = logger;
        }

        public IList<IScriptDeploymentResult> Execute(
            ISqlConnector sourceConnection,
            ISqlConnector targetConnection,
            string externalDomainName,
            IList<ISchemaMigrationObjectInfo> schemaObjects,
            IList<IUserMigrationInfo> usersWithLoginsToMigrate)
        {
            try
            {
                var targetServer = _smoObjectCreator.GetSmoAzureDbServerObject(targetConnection);
                // Name matching follows the target server: on a case-insensitive server 'Sales'
                // and 'SALES' count as the same login.
                var comparer = targetServer.IsCaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
                var existingLoginNames = new HashSet<string>(comparer);

                // SIDs are keyed by their Base64 text because byte arrays in a HashSet compare by
                // reference, so two equal SIDs would otherwise never match.
                var sidSet = new HashSet<string>();

                foreach (Login login in targetServer.Logins)
                {

                    // Only SQL logins are collected, so a Windows or external login with the same
                    // name or SID does not cause a skip.
                    if (login.LoginType == LoginType.SqlLogin)
                    {
                        if (!existingLoginNames.Contains(login.Name))
                        {
                            existingLoginNames.Add(login.Name);
                        }

                        if (!sidSet.Contains(GetSidKey(login.Sid)))
                        {
                            sidSet.Add(GetSidKey(login.Sid));
                        }
                    }
                }

                int cmdNumber = 0;
                IList<IScriptDeploymentResult> deploymentResults = new List<IScriptDeploymentResult>();
                foreach (var userMigrationInfo in usersWithLoginsToMigrate)
                {
                    // Incremented before use, so CommandNumber runs from 1 to the list count,
                    // unlike the 0-based numbering of schema batches.
                    cmdNumber++;

                    // The command text only goes into the result and is never executed: it shows a
                    // masked password and the MUST_CHANGE, DISABLE options, while the login itself
                    // is created through SMO below. A null Sid appears as NULL, otherwise as 0x
                    // followed by its hex digits.
                    string commandText = string.Format(
                        CultureInfo.CurrentCulture,
                        MigrationSchemaResources.CreateLoginCommandText,
                        userMigrationInfo.LoginName,
                        "********",
                        userMigrationInfo.Sid == null ? "NULL" : "0x" + Convert.ToHexString(userMigrationInfo.Sid),
                        "MUST_CHANGE, DISABLE");

                    try
                    {
                        // Skip duplicate logins with the same name
                        if (existingLoginNames.Contains(userMigrationInfo.LoginName) || sidSet.Contains(GetSidKey(userMigrationInfo.Sid)))
                        {
                            deploymentResults.Add(new ScriptDeploymentResult
                            {
                                CommandText = commandText,
                                CommandNumber = cmdNumber,
                                TotalCommandCount = usersWithLoginsToMigrate.Count,
                                ExecutionSucceeded = true,
                                ResultMessage = MigrationSchemaResources.CommandExecutedSuccessfully
                            });
                            continue;
                        }

                        // If Sid is null here, MigrateSingleLogin throws ArgumentNullException,
                        // and the catch below records it as a failed result for this login only.
                        MigrateSingleLogin(targetServer, userMigrationInfo.LoginName, userMigrationInfo.Sid);
                        deploymentResults.Add(new ScriptDeploymentResult
                        {
                            CommandText = commandText,
                            CommandNumber = cmdNumber,
                            TotalCommandCount = usersWithLoginsToMigrate.Count,
                            ExecutionSucceeded = true,
                            ResultMessage = MigrationSchemaResources.CommandExecutedSuccessfully
                        });
                    }
                    catch (Exception e)
                    {
                        deploymentResults.Add(new ScriptDeploymentResult
                        {
                            CommandText = commandText,
                            CommandNumber = cmdNumber,
                            TotalCommandCount = usersWithLoginsToMigrate.Count,
                            ExecutionSucceeded = false,
                            ResultMessage = e.GetBaseException().Message
                        });
                    }
                }

                return deploymentResults;
            }
            catch (SqlException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static string GetSidKey(byte[] sid)
        {
            // Null maps to a null key, so a null SID is looked up as null in the SID set.
            return sid == null ? null : Convert.ToBase64String(sid);
        }

        private void MigrateSingleLogin(Server targetServer, string loginName, byte[] sid)
        {
            if (targetServer == null)
            {
                throw new ArgumentNullException(nameof(targetServer));
            }

            if (loginName == null)
            {
                throw new ArgumentNullException(nameof(loginName));
            }

            if (sid == null)
            {
                throw new ArgumentNullException(nameof(sid));
            }

            // Setting Sid before Create gives the target login the same SID as on the source; SQL
            // Server links database users to logins by SID.
            var targetLogin = new Login(targetServer, loginName)
            {
                LoginType = LoginType.SqlLogin,
                Sid = sid
            };

            // Create the login with a temp password.
            targetLogin.Create(GenerateRandomPassword(), LoginCreateOptions.MustChange);

            // Disable the new login so that the instance isn't exposed.
            targetLogin.Disable();
        }

        /// <summary>
        /// Generates cryptographically secure password
        /// </summary>
        /// <returns></returns>
        private string GenerateRandomPassword()
        {
            byte[] randomBytes = new byte[32];
            RandomNumberGenerator.GetNonZeroBytes(randomBytes);
            // 32 non-zero random bytes encode to a 44-character Base64 string, including one '='
            // of padding.
            return Convert.ToBase64String(randomBytes);
        }
    }
}
