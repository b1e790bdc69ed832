using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.ValidateSchema
{
    /// <summary>
    /// Runs every schema validation step on a migrated model
    /// </summary>
    public interface IValidateAllSchemaAction
    {
        /// <summary>
        /// Validates the migration and returns the model holding the results
        /// </summary>
        ISchemaMigrationModel Execute();
    }
}
