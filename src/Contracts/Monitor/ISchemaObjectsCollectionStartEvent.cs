using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// Event when collection of schema objects is started
    /// </summary>
    public interface ISchemaObjectsCollectionStartEvent
    {
        /// <summary>
        /// The migration model whose object collection is about to start.
        /// </summary>
        ISchemaMigrationModel MigrationContext { get; }
    }
}
