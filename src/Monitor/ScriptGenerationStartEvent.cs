/*
 * Signals the start of script generation. Status is computed and always reads NotStarted, with the
 * model as the only other data.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Monitor
{
    public class ScriptGenerationStartEvent : IScriptGenerationStartEvent
    {
        public ISchemaMigrationModel MigrationContext { get; private set; }

        public ScriptGenerationInternalStatus Status => ScriptGenerationInternalStatus.NotStarted;

        public ScriptGenerationStartEvent(ISchemaMigrationModel model)
        {
            MigrationContext = model;
        }
    }
}
