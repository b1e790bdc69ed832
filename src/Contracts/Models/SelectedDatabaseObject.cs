/*
 * Selection for one object type. MigrateAll defaults to true, and Names starts empty and, being a
 * HashSet, holds each name once.
 */
using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    public class SelectedDatabaseObject
    {
        public DatabaseObjectType DatabaseObjectType { get; set; }
        public bool MigrateAll { get; set; } = true;
        public HashSet<string> Names { get; set; } = new HashSet<string>();

    }
}
