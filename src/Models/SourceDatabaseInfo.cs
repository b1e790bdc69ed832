using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Models
{
    /// <summary>
    /// Wrapped Database class to provide Source database details along with the Migratable Objects collection. Implements ISourceDatabaseInfo.
    /// </summary>
    /// <seealso cref="Microsoft.SqlServer.Migration.Schema.Contracts.Models.DatabaseInfoWrapper" />
    public class SourceDatabaseInfo : DatabaseInfoWrapper, ISourceDatabaseInfo
    {
        /// <summary>
        /// Gets or sets the object list having all eligibility criteria and catgories.
        /// </summary>
        /// <value>
        /// The schema objects.
        /// </value>
        public IList<ISchemaMigrationObjectInfo> SchemaObjects { get; set; }

        /// <summary>
        /// List of USER objects which are type of USER or ROLES and having login with correct mapping
        /// Only applicable offline mode and for Assessment report genration only
        /// Useful for generating assessment items for Azure SQL Server
        /// </summary>
        public IList<IUserMigrationInfo> UsersWithLoginsToMigrate { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SourceDatabaseInfo"/> class.
        /// </summary>
        /// <param name="database">The database.</param>
        /// <param name="connection">The SMO server connection.</param>
        public SourceDatabaseInfo(IQueryDatabase database, ISqlConnector connection) : base(database, connection)
        {
            // Both lists start empty, not null, so callers can add items without checking first.
            // The setters still allow null to be assigned later.
            SchemaObjects = new List<ISchemaMigrationObjectInfo>();
            UsersWithLoginsToMigrate = new List<IUserMigrationInfo>();
        }
    }
}
