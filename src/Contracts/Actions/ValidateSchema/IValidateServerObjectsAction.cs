using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.ValidateSchema
{
    /// <summary>
    /// Validates that the SQL logins that the users to migrate need exist on the target server
    /// </summary>
    public interface IValidateServerObjectsAction
    {
        ValidationResult Execute(ISqlConnector sourceConnection, ISqlConnector targetConnection);
    }
}
