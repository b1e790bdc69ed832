/*
 * Describes one schema object picked up for migration: its names, type, eligibility, selection and
 * presence in the target, plus its clustered index columns.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System;

namespace Microsoft.SqlServer.Migration.Schema.Models
{
    public class SchemaMigrationObjectInfo : ISchemaMigrationObjectInfo
    {
        public string ObjectName { get; set; }
        public string SchemaName { get; set; }

        public string UrnString { get; set; }
        public DatabaseObjectType ObjectType { get; set; }
        public ObjectMigrationEligibility Eligibility { get; set; }
        public bool IsSelectedForMigration { get; set; }
        public bool ExistInTarget { get; set; }
        public System.Collections.Generic.IList<string> ClusteredIndexColumns { get; set; }

        /// <summary>
        /// Builds a bracketed name: schema dbo and object Orders give [dbo].[Orders], while a null
        /// or empty schema gives [Orders]. The names are inserted as they are.
        /// </summary>
        public string DatabaseObjectFullName
        {
            get
            {
                if (!String.IsNullOrEmpty(SchemaName))
                {
                    return $"[{SchemaName}].[{ObjectName}]";
                }
                else
                {
                    return $"[{ObjectName}]";
                }
            }
        }
    }
}
