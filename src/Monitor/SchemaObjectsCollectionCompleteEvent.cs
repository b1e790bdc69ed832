/*
 * Carries the migration model to observers when schema object collection finishes, with no other
 * payload.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Monitor
{
    public class SchemaObjectsCollectionCompleteEvent : ISchemaObjectsCollectionCompleteEvent
    {
        /// <summary>
        /// Set only by the constructor, so observers cannot swap the model.
        /// </summary>
        public ISchemaMigrationModel MigrationContext { get; private set; }

        public SchemaObjectsCollectionCompleteEvent(ISchemaMigrationModel model)
        {
            MigrationContext = model;
        }
    }
}
