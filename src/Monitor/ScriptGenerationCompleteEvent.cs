/*
 * Signals the end of script generation. Status is computed rather than stored and always reads
 * Completed, so no caller can report another state through this event.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Monitor
{
    public class ScriptGenerationCompleteEvent : IScriptGenerationCompleteEvent
    {
        public ISchemaMigrationModel MigrationContext { get; private set; }

        public ScriptGenerationInternalStatus Status => ScriptGenerationInternalStatus.Completed;

        public ScriptGenerationCompleteEvent(ISchemaMigrationModel model)
        {
            this.MigrationContext = model;
        }
    }
}
