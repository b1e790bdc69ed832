using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.DeplolySchema
{
    /// <summary>
    /// This action deploys logins to target server
    /// </summary>
    public interface IDeploySqlLoginsAction
    {
        /// <summary>
        /// Deploys login objects to target server
        /// </summary>
        /// <param name="sourceConnection">Source database connection</param>
        /// <param name="targetConnection">Target database connection</param>
        /// <param name="externalDomainName">External domain name</param>
        /// <param name="schemaObjects">Database schema objects</param>
        /// <param name="usersWithLoginsToMigrate">User with logins to be migrated</param>
        IList<IScriptDeploymentResult> Execute(
            ISqlConnector sourceConnection,
            ISqlConnector targetConnection,
            string externalDomainName,
            IList<ISchemaMigrationObjectInfo> schemaObjects,
            IList<IUserMigrationInfo> usersWithLoginsToMigrate);
    }
}
