using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;
using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// Target side of a migration. It holds the generated script and the results of deploying it.
    /// </summary>
    public interface ITargetDatabaseInfo : IDatabaseInfo
    {
        string GeneratedSchemaScript { get; set; }
        List<IScriptDeploymentResult> DeploymentResults { get; set; }
        string ExternalDomainName { get; set; }

        /// <summary>
        /// result of checking that the migrated objects exist in the target database
        /// </summary>
        ValidationResult DatabaseValidationResult { get; set; }

        /// <summary>
        /// objects of the target database, as collected before deployment
        /// </summary>
        IList<ISchemaMigrationObjectInfo> SchemaObjects { get; set; }
    }
}
