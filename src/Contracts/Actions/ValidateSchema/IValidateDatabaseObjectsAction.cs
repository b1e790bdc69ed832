using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.ValidateSchema
{
    /// <summary>
    /// Validates that each source object selected for migration exists in the target database
    /// </summary>
    public interface IValidateDatabaseObjectsAction
    {
        ValidationResult Execute(string sourceDatabaseName, IList<ISchemaMigrationObjectInfo> sourceObjects, ISqlConnector targetConnection);
    }
}
