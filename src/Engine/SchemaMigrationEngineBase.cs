using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Contracts.Workflows;
using Microsoft.SqlServer.Migration.Schema.Workflows;

namespace Microsoft.SqlServer.Migration.Schema.Engine
{
    /// <summary>
    /// Schema Migration Base Engine
    /// </summary>
    public abstract class SchemaMigrationEngineBase
    {
        /// <summary>
        /// Schema migration workflow
        /// </summary>
        protected ISchemaMigrationWorkflow _workFlow { get; set; }

        /// <summary>
        /// Init schema migration engine
        /// </summary>
        /// <param name="sourceConnection">Source database sql connector</param>
        /// <param name="targetConnection">Target database sql connector</param>
        /// <param name="logger">Type of logger</param>
        /// <param name="subscriber">Subscriber for engine to observe on</param>
        protected void Init(ISqlConnector sourceConnection, ISqlConnector targetConnection, ISchemaMigrationLogger logger, ISchemaMigrationProgressSubscriber subscriber)
        {
            // Null logger or subscriber values are passed through unchanged, so the workflow must
            // handle their absence.
            _workFlow = new SchemaMigrationWorkflow(sourceConnection, targetConnection, logger, subscriber);
        }
    }
}
