/*
 * Read-only description of one database user to migrate, with its login, default schema, SMO user
 * and login types, SID, and whether it already exists in the target.
 */
using Microsoft.SqlServer.Management.Smo;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    public interface IUserMigrationInfo
    {
        string UserName { get; }
        string LoginName { get; }
        string DefaultSchema { get; }
        UserType TargetUserType { get; }
        LoginType LoginType { get; }
        byte[] Sid { get; }
        string UrnString { get; }
        bool ExistsInTargetDatabase { get; }
        ObjectMigrationEligibility Eligibility { get; }
    }

}
