using System.Threading;
using System.Threading.Tasks;

using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Collectors
{
    /// <summary>
    /// Metadata collector interface
    /// </summary>
    public interface ISqlMetadataCollector
    {
        /// <summary>
        /// Collects database schema metadata
        /// </summary>
        /// <param name="sourceConnection">Source database connection</param>
        /// <param name="targetConnection">Target database connection</param>
        /// <param name="migrationModel">Schema migration model</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        Task CollectSqlMetadataAsync(ISqlConnector sourceConnection, ISqlConnector targetConnection, ISchemaMigrationModel migrationModel, CancellationToken cancellationToken);
    }
}
