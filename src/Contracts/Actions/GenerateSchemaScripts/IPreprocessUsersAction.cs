using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts
{
    /// <summary>
    /// Pre-process user definitions
    /// </summary>
    public interface IPreprocessUsersAction
    {
        /// <summary>
        /// Collect users with logins from source server
        /// </summary>
        /// <param name="sourceConnection">Source database connection</param>
        /// <param name="targetConnection">Target database connection</param>
        /// <param name="externalDomainName">External domain name</param>
        /// <param name="collectedObjects">User objects collected from the database</param>
        IList<IUserMigrationInfo> Execute(
            ISqlConnector sourceConnection,
            ISqlConnector targetConnection,
            string externalDomainName,
            IList<ISchemaMigrationObjectInfo> collectedObjects);
    }
}
