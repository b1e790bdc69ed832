using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.FetchTargetMetadata
{
    /// <summary>
    /// Fills in the clustered index key columns of target tables
    /// </summary>
    public interface IPopulateClusteredIndexColumnsAction
    {
        void Execute(IList<ISchemaMigrationObjectInfo> targetObjects, ISqlConnector targetConnection);
    }
}
