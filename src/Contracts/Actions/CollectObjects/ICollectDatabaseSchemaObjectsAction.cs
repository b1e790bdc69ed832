using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.CollectObjects
{
    /// <summary>
    /// Database Schema Collect Action interface
    /// </summary>
    public interface ICollectDatabaseSchemaObjectsAction
    {
        /// <summary>
        /// Executes the action of collecting database schema objects
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="database">Database object</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<IList<ISchemaMigrationObjectInfo>> ExecuteAsync(DbConnection connection, IDatabaseInfo database, CancellationToken cancellationToken);
    }
}
