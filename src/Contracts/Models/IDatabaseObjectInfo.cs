namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// Identifies one database object by name, schema and URN. SchemaName applies only to objects
    /// that live in a schema.
    /// </summary>
    public interface IDatabaseObjectInfo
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
    }

}
