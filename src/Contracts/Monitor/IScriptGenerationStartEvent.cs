/*
 * Event data for the start of script generation: the read-only migration model and the
 * ScriptGenerationInternalStatus step in effect at that moment.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// Event in script created
    /// </summary>
    public interface IScriptGenerationStartEvent
    {
        ISchemaMigrationModel MigrationContext { get; }

        ScriptGenerationInternalStatus Status { get; }
    }
}
