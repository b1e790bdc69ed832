using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// Event when collection of schema objects is completed
    /// </summary>
    public interface ISchemaObjectsCollectionCompleteEvent
    {
        /// <summary>
        /// The migration model as it stands once collection has finished.
        /// </summary>
        ISchemaMigrationModel MigrationContext { get; }
    }
}
