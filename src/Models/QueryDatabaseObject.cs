using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System;

namespace Microsoft.SqlServer.Migration.Schema.Models
{
    /// <summary>
    /// Represents database object state as intended for consumption by Assessment API
    /// </summary>
    public class QueryDatabaseObject : IQueryDatabaseObject
    {
        /// <summary>
        /// Name of the object
        /// </summary>
        public string ObjectName { get; set; }

        /// <summary>
        /// Schema under which the object exists
        /// </summary>
        public string SchemaName { get; set; }

        /// <summary>
        /// Urn String of the object
        /// </summary>
        public string UrnString { get; set; }

        /// <summary>
        /// Object type
        /// </summary>
        /// <example>Table, View, Function etc.,</example>
        public string ObjectType { get; set; }
    }
}
