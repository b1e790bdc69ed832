/*
 * Plain data for one database user considered for migration: user and login names, target user
 * type, login type, security identifier bytes, default schema, URN, whether the user already
 * exists in the target database, and eligibility.
 */
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Engine;

namespace Microsoft.SqlServer.Migration.Schema.Models
{
    public class UserMigrationInfo : IUserMigrationInfo
    {
        public string UserName { get; set; }
        public string LoginName { get; set; }
        public UserType TargetUserType { get; set; }
        public LoginType LoginType { get; set; }
        public byte[] Sid { get; set; }
        public string DefaultSchema { get; set; }
        public string UrnString { get; set; }
        public bool ExistsInTargetDatabase { get; set; }
        public ObjectMigrationEligibility Eligibility { get; set; }
    }
}
