using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;
using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Models
{
    /// <summary>
    /// Wrapped Database class to provide Target database details along with the Migratable Objects collection. Implements ITargetDatabaseInfo.
    /// </summary>
    /// <seealso cref="Microsoft.SqlServer.Migration.Schema.Contracts.Models.DatabaseInfoWrapper" />
    public class TargetDatabaseInfo : DatabaseInfoWrapper, ITargetDatabaseInfo
    {
        /// <summary>
        /// Gets or sets the complete script generated after the schema deployment passes.
        /// </summary>
        /// <value>
        /// The generated schema script.
        /// </value>
        public string GeneratedSchemaScript { get; set; }


        /// <summary>
        /// Gets or sets the script deployment results.
        /// </summary>
        /// <value>
        /// The script deployment results.
        /// </value>
        public List<IScriptDeploymentResult> DeploymentResults { get; set; }

        /// <summary>
        /// Optional. It is null when the constructor gets no value.
        /// </summary>
        public string ExternalDomainName { get; set; }

        public ValidationResult DatabaseValidationResult { get; set; }

        public IList<ISchemaMigrationObjectInfo> SchemaObjects { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TargetDatabaseInfo"/> class.
        /// </summary>
        /// <param name="database">The database.</param>
        /// <param name="connection">The SMO server connection.</param>
        public TargetDatabaseInfo(IQueryDatabase database, ISqlConnector connection, string externalDomainName = null) : base(database, connection)
        {
            // The results list starts empty. GeneratedSchemaScript is not initialised and stays
            // null until set.
            DeploymentResults = new List<IScriptDeploymentResult>();
            ExternalDomainName = externalDomainName;
        }
    }
}
