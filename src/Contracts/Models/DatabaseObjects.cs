/*
 * Describes what to migrate: MigrateAll defaults to true, and the per-type selections start as an
 * empty list.
 */
using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    public class DatabaseObjects
    {
        public bool MigrateAll { get; set; } = true;
        public List<SelectedDatabaseObject> SelectedDatabaseObjects { get; set; } = new List<SelectedDatabaseObject>();
    }
}
