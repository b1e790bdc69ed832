/*
 * Plain, settable implementation of IDatabaseObjectInfo that holds one object's name, schema name
 * and UrnString.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
namespace Microsoft.SqlServer.Migration.Schema
{
    public class DatabaseObjectInfo : IDatabaseObjectInfo
    {
        public string ObjectName { get; set; }
        public string SchemaName { get; set; }
        public string UrnString { get; set; }
    }
}
