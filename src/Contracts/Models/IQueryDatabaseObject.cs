namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// An object row as queried. ObjectType is a string holding an integer, and its numbers differ
    /// from DatabaseObjectType, so it must be mapped rather than cast.
    /// </summary>
    public interface IQueryDatabaseObject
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
        /// Database object type
        /// </summary>
        /// <remarks>
        /// It's type of int. But, the value doesn't match the item value 
        /// in the <seealso cref="DatabaseObjectType"/>
        /// </remarks>
        string ObjectType { get; set; }
    }

}
