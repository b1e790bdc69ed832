using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts
{
    /// <summary>
    /// Script add members to roles action
    /// </summary>
    public interface IScriptAddMembersToRolesAction
    {
        /// <summary>
        /// Scripts role memberships of users to be migrated
        /// </summary>
        /// <param name="sourceConnection">Source database connection</param>
        /// <param name="targetConnection">Target database connection</param>
        /// <param name="sourceDatabaseName">Name of the source database</param>
        /// <param name="targetDatabaseName">Name of the target database</param>
        /// <param name="externalDomainName">External domain name</param>
        /// <param name="schemaObjects">User and login objects to evaluate when scripting</param>
        /// <param name="progressEvent">Script generation progress event</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<string> ExecuteAsync(ISqlConnector sourceConnection, ISqlConnector targetConnection, string sourceDatabaseName, string targetDatabaseName, string externalDomainName, IEnumerable<ISchemaMigrationObjectInfo> schemaObjects, IScriptGenerationProgressEvent progressEvent, CancellationToken cancellationToken);
    }
}
