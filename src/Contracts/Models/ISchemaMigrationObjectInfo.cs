using Microsoft.SqlServer.Management.Smo;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// One collected object together with its migration choices. ObjectType is the
    /// DatabaseObjectType enum, unlike the string in IQueryDatabaseObject. DatabaseObjectFullName
    /// has no setter, so it follows ObjectType and ObjectName rather than being assigned.
    /// </summary>
    public interface ISchemaMigrationObjectInfo
    {

        /// <summary>
        /// database object name
        /// </summary>
        string ObjectName { get; set; }

        /// <summary>
        /// database object schema name if the database object is in the schema
        /// </summary>
        string SchemaName { get; set; }

        /// <summary>
        /// unique string in urn format
        /// </summary>
        string UrnString { get; set; }

        /// <summary>
        /// database object type
        /// </summary>
        DatabaseObjectType ObjectType { get; set; }

        /// <summary>
        /// migration eligibility of the database object for the target platform
        /// </summary>
        ObjectMigrationEligibility Eligibility { get; set; }

        /// <summary>
        /// if true, database object is selected for migrations
        /// otherwise not selected.
        /// </summary>
        bool IsSelectedForMigration { get; set; }

        /// <summary>
        /// combination of objecttype 'objectname'
        /// </summary>
        string DatabaseObjectFullName { get; }

        /// <summary>
        /// database object exist status in target database
        /// </summary>
        bool ExistInTarget { get; set; }

        /// <summary>
        /// key columns of the table's clustered index, in key order, where they were read
        /// </summary>
        System.Collections.Generic.IList<string> ClusteredIndexColumns { get; set; }
    }

}
