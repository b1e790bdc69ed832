using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.CollectObjects
{
    /// <summary>
    /// Collects all schema objects Action interface
    /// </summary>
    public interface ICollectAllSchemaObjectsAction
    {
        /// <summary>
        /// Executes the action of collecting all schema objects
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        Task<IList<ISchemaMigrationObjectInfo>> ExecuteAsync(CancellationToken cancellationToken);
    }
}
