using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.ValidateSchema
{
    /// <summary>
    /// Validates that the source and target databases agree on their options
    /// </summary>
    public interface IValidateDatabaseOptionsAction
    {
        ValidationResult Execute(ISqlConnector sourceConnection, ISqlConnector targetConnection);
    }
}
