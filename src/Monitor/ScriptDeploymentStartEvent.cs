/*
 * Announces deployment start with the model and the total batch count. Unlike the complete event,
 * both values are fixed once constructed.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Monitor
{
    public class ScriptDeploymentStartEvent : IScriptDeploymentStartEvent
    {
        public ISchemaMigrationModel MigrationContext { get; private set; }

        public long TotalBatch { get; private set; }

        public ScriptDeploymentStartEvent(ISchemaMigrationModel model,  long totalBatch)
        {
            MigrationContext = model;
            TotalBatch = totalBatch;
        }
    }
}
