using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Collectors
{
    /// <summary>
    /// SQL database schema collector interface.
    /// </summary>
    public interface ISqlDatabaseSchemaObjectsCollector
    {
        /// <summary>
        /// Database object collector.
        /// </summary>
        /// <param name="connection">Database connection.</param>
        /// <param name="serverVersion">SQL server version.</param>
        /// <param name="databaseName">Database name.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task<IList<IDatabaseObjectInfo>> CollectAsync(DbConnection connection, string serverVersion, string databaseName, CancellationToken cancellationToken);
    }
}
