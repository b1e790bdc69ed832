/*
 * Summarizes deployment for observers: the model, succeeded and failed counts, the total batch
 * number and error messages, all settable after construction by the code raising the event.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Monitor
{
    public class ScriptDeploymentCompleteEvent : IScriptDeploymentCompleteEvent
    {
        public ISchemaMigrationModel MigrationContext { get; private set; }

        public long SucceededDeploymentCount { get; set; }

        public long FailedDeploymentCount { get; set; }

        public long TotalBatch { get; set; }

        public IList<string> Errors { get; set; }

        public ScriptDeploymentCompleteEvent(ISchemaMigrationModel model)
        {
            this.MigrationContext = model;
            // Starts as an empty list, so producers can add messages without a null check, though
            // the setter allows replacement.
            this.Errors = new List<string>();
        }
    }
}
