using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// Event when script generation in the source is complete
    /// </summary>
    public interface IScriptGenerationCompleteEvent
    {
        ISchemaMigrationModel MigrationContext { get; }

        /// <summary>
        /// Read-only here: the internal step recorded when script generation ended.
        /// </summary>
        ScriptGenerationInternalStatus Status { get;}
    }
}
