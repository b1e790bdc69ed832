/*
 * Reports deployment progress to observers with a running deployed count, split into succeeded and
 * failed counts plus error messages, all updatable after construction.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Monitor
{
    public class ScriptDeploymentProgressEvent : IScriptDeploymentProgressEvent
    {
        public ISchemaMigrationModel MigrationContext { get; private set; }

        public long DeployedCount { get; set; }

        public long SucceededDeploymentCount { get; set; }

        public long FailedDeploymentCount { get; set; }

        public IList<string> Errors { get; set; }

        public ScriptDeploymentProgressEvent(ISchemaMigrationModel model)
        {
            this.MigrationContext = model;
            // An empty list rather than null, so adding errors needs no prior check.
            this.Errors = new List<string>();
        }
    }
}
