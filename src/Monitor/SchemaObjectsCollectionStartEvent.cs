/*
 * Carries the migration model to observers when schema object collection begins, with no other
 * payload.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Monitor
{
    public class SchemaObjectsCollectionStartEvent : ISchemaObjectsCollectionStartEvent
    {
        public ISchemaMigrationModel MigrationContext { get; private set; }

        public SchemaObjectsCollectionStartEvent(ISchemaMigrationModel model)
        {
            MigrationContext = model;
        }
    }
}
