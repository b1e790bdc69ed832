using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts
{
    /// <summary>
    /// Configure View Indexes action interface
    /// </summary>
    public interface IScriptViewIndexesAction
    {
        /// <summary>
        /// Script view indexes
        /// </summary>
        /// <param name="databaseName">Database name</param>
        /// <param name="connection">Database connection</param>
        /// <param name="schemaObjects">List of schema objects to script</param>
        /// <param name="progressEvent">Script generation progress event</param>
        string Execute(string databaseName, ISqlConnector connection, IEnumerable<ISchemaMigrationObjectInfo> schemaObjects, IScriptGenerationProgressEvent progressEvent);
    }
}
