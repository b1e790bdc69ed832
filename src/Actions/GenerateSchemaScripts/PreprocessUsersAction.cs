using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts
{
    using Microsoft.SqlServer.Management.Smo;
    /// <summary>
    /// Builds the list of IUserMigrationInfo models by processing the collected objects built using the ISmoDependencyCollector
    /// </summary>
    public class PreprocessUsersAction : IPreprocessUsersAction
    {
        /// <summary>
        /// Smo object creator instance
        /// </summary>
        private readonly ISmoObjectCreator _smoObjectCreator;

        /// <summary>
        /// Template for an external name
        /// </summary>
        private const string ExternalNameTemplate = "{0}@{1}";

        /// <summary>
        /// Creator instance of the action
        /// </summary>
        public PreprocessUsersAction()
        {
            _smoObjectCreator = new SmoObjectCreator();
        }

        /// <inheritdoc/>
        public IList<IUserMigrationInfo> Execute(ISqlConnector sourceConnection, ISqlConnector targetConnection, string externalDomainName, IList<ISchemaMigrationObjectInfo> collectedObjects)
        {
            // The exception parameter names differ from the actual parameter names.
            if (sourceConnection == null)
            {
                throw new ArgumentNullException("sourceConnectionInfo");
            }
            if (targetConnection == null)
            {
                throw new ArgumentNullException("targetConnectionInfo");
            }
            if (collectedObjects == null)
            {
                throw new ArgumentNullException("collectedObjects");
            }

            try
            {
                // The source SMO server serves every user lookup in the loop below.
                Server sourceServer = _smoObjectCreator.GetSmoServerObject(sourceConnection);
                // Only users that are selected and eligible are processed; the rest are left out
                // of the result entirely.
                IList<IUserMigrationInfo> migrationUsers = collectedObjects.Where(obj => obj.ObjectType == DatabaseObjectType.User &&
                                                                                            obj.IsSelectedForMigration && 
                                                                                            obj.Eligibility.IsEligibleForMigration)
                                                                           .Select(obj => 
                {
                    try
                    {
                        // A URN that does not resolve to a User gives null, and the
                        // NullReferenceException that follows is caught below.
                        var smoUser = sourceServer.GetSmoObject(new Management.Sdk.Sfc.Urn(obj.UrnString)) as User;
                        string targetUserName = GetUserNameUsedOnTarget(smoUser.Name, smoUser.Login, sourceServer.Name, externalDomainName, smoUser.LoginType);
                        UserType targetUserType = GetTargetUserType(smoUser.UserType, smoUser.LoginType);
                        Management.Smo.LoginType targetLoginType = GetTargetLoginType(smoUser.LoginType);
                        string targetLoginName = GetTargetLoginName(smoUser.Login, targetUserType);
                        // This is always false, because target users are overwritten rather than
                        // compared.
                        bool existsInTargetDatabase = false; // NOTE: Currently we plan to overwrite the user objects on the target so this won't be needed
                        return new UserMigrationInfo()
                        {
                            UserName = targetUserName,
                            LoginName = targetLoginName,
                            TargetUserType = targetUserType,
                            LoginType = targetLoginType,
                            Sid = smoUser.Sid,
                            DefaultSchema = smoUser.DefaultSchema,
                            UrnString = obj.UrnString,
                            ExistsInTargetDatabase = existsInTargetDatabase,
                            Eligibility = obj.Eligibility
                        };
                    }
                    catch (Exception exception)
                    {
                        // A failure affects only this user, which is returned as ineligible under
                        // its source name so the other users still go through.
                        string eligibilityMessages = string.Format(CultureInfo.CurrentCulture, Resources.FailedToProcessUserForMigration, obj.ObjectName, exception.GetBaseException());
                        return new UserMigrationInfo()
                        {
                            UserName = obj.ObjectName,
                            Eligibility = CreateIneligibleEligibilityInfo(eligibilityMessages)
                        };
                    }
                }).ToList<IUserMigrationInfo>();

                return migrationUsers;
            }
            catch (Exception)
            {
                // Errors outside a single user, such as creating the SMO server, reach the caller
                // unchanged.
                throw;
            }
        }

        private string GetTargetLoginName(string sourceLoginName,  UserType targetUserType)
        {
            // Login names are mapped to NT Users in the target when USER is a SQL USER. This requirement can be removed in the future if 
            // we devise of a way to migrate users with logins.
            if (targetUserType == UserType.External)
            {
                // External users carry no login name on the target.
                return string.Empty;
            }
            return sourceLoginName;
        }

        /// <summary>
        /// Computes the target type for the user given the source's user type and login type
        /// </summary>
        /// <param name="sourceUserType"></param>
        /// <param name="sourceLoginType"></param>
        /// <returns>User Type</returns>
        private UserType GetTargetUserType(UserType sourceUserType, Management.Smo.LoginType sourceLoginType)
        {
            // On source instances the default login mode is SQL and the login type is either WindowsUser or WindowsGroup when AD objects 
            // are used to make an user account available to the server. However, on target instances the login type is only used for 
            // SQL logins. Having said that, at times we run into scripting errors when we use 'WITHOUT LOGIN' in external users, hence
            // for cases involving Windows users/ AD accounts we should instead always map them as external users. 
            if (sourceLoginType == Management.Smo.LoginType.WindowsUser || sourceLoginType == Management.Smo.LoginType.WindowsGroup)
            {
                // Windows users and groups always become external users, because WITHOUT LOGIN can
                // cause scripting errors for them.
                return UserType.External;
            }
            return sourceUserType;
        }

        /// <summary>
        /// Computes the target logintype for the user given the source's logintype
        /// </summary>
        /// <param name="sourceLoginType"></param>
        /// <returns>Target Login Type</returns>
        private Management.Smo.LoginType GetTargetLoginType(Management.Smo.LoginType sourceLoginType)
        {
            // On source instances the default login mode is SQL and the login type is either WindowsUser or WindowsGroup when AD objects 
            // are used to make an user account available to the server. However, on target instances the login type is only used for 
            // SQL logins hence we convert them to the external user and external group login types.
            if (sourceLoginType == Management.Smo.LoginType.WindowsUser)
            {
                return Management.Smo.LoginType.ExternalUser;
            }

            if (sourceLoginType == Management.Smo.LoginType.WindowsGroup)
            {
                return Management.Smo.LoginType.ExternalGroup;
            }

            // Login types other than Windows ones pass through unchanged.
            return sourceLoginType;
        }

        /// <summary>
        /// Creates an ObjectMigrationEligibility instance marked as ineligible for migration with the specified eligibility message.
        /// </summary>
        /// <param name="eligibilityMessage">The eligibility message that explains why this object is not eligible for migration</param>
        /// <returns>ObjectMigrationEligibility instance</returns>
        private ObjectMigrationEligibility CreateIneligibleEligibilityInfo(string eligibilityMessage)
        {
            return new ObjectMigrationEligibility(false, eligibilityMessage);
        }

        ///<inheritdoc/>
        public string GetUserNameUsedOnTarget(string userName, string loginName, string sourceServerName, string externalDomainName, Management.Smo.LoginType loginType)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException(nameof(userName));
            }
            if (string.IsNullOrEmpty(sourceServerName))
            {
                throw new ArgumentNullException(nameof(sourceServerName));
            }

            string targetName = userName;

            if (loginType == Management.Smo.LoginType.WindowsUser || loginType == Management.Smo.LoginType.WindowsGroup)
            {
                // The login name is preferred because it holds DOMAIN\account; the user name is
                // used only when there is no login.
                string sourceWindowsUserName = string.IsNullOrEmpty(loginName) ? userName : loginName;
                // Splitting at the first backslash only; "DOM\a\b" gives two parts, and
                // GetAccountName later rejects it.
                var loginNameParts = sourceWindowsUserName.Split(new char[] { '\\' }, 2);
                if (loginNameParts.Length == 2)
                {
                    string windowsDomainName = loginNameParts[0];
                    // A prefix equal to the source server name marks a machine-local account,
                    // which keeps its source user name.
                    if (string.Compare(sourceServerName, windowsDomainName, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        if (loginType == Management.Smo.LoginType.WindowsGroup)
                        {
                            // Groups never get a domain suffix; "CORP\Admins" becomes "Admins".
                            targetName = ConvertWindowsNameToExternalName(sourceWindowsUserName, null);
                        }
                        else
                        {
                            targetName = ConvertWindowsNameToExternalName(sourceWindowsUserName, externalDomainName);
                        }
                    }
                }
            }
            return targetName;
        }

        ///<inheritdoc/>
        public string ConvertWindowsNameToExternalName(string windowsDomainName, string externalDomainName = null)
        {
            if (string.IsNullOrEmpty(windowsDomainName))
            {
                throw new ArgumentNullException(nameof(windowsDomainName));
            }

            string result = string.Empty;
            string accountName = GetAccountName(windowsDomainName);

            // When the external domain name or server's external group is not available, fallback to the account name.
            if (string.IsNullOrWhiteSpace(externalDomainName))
            {
                // Falling back to the bare account name can make distinct users from different
                // domains collide on the target.
                result = accountName;
            }
            else
            {
                result = string.Format(CultureInfo.InvariantCulture, ExternalNameTemplate, accountName, externalDomainName);
            }

            return result;
        }

        /// <summary>
        /// Parses the given windows user name and returns the account name
        /// If the parsing fails then it will throw the exception
        /// </summary>
        /// <param name="windowsDomainName">Windows user name</param>
        /// <returns>Windows Account Name</returns>
        private string GetAccountName(string windowsDomainName)
        {
            if (string.IsNullOrEmpty(windowsDomainName))
            {
                throw new ArgumentNullException(nameof(windowsDomainName));
            }

            string[] parts = windowsDomainName.Split(new char[] { '\\' });
            // Exactly one backslash is required; "a\b\c" and "jdoe" both throw.
            if (parts.Length != 2)
            {
                throw new MalformedAccountNameException(windowsDomainName);
            }

            return parts[1];
        }
	}
}
