using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// Source side of a migration. It adds the collected objects and the users mapped to logins.
    /// </summary>
    public interface ISourceDatabaseInfo : IDatabaseInfo
    {
        /// <summary>
        /// list of body database objects
        /// </summary>
        IList<ISchemaMigrationObjectInfo> SchemaObjects { get; set; }

        /// <summary>
        /// Users with logins specified
        /// </summary>
        IList<IUserMigrationInfo> UsersWithLoginsToMigrate { get; set; }
    }

}
