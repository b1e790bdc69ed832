using System.Collections.Generic;

using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts
{
    /// <summary>
    /// Interface for SQL Migration Script Builder
    /// </summary>
    public interface ISchemaMigrationScriptBuilder
    {
        /// <summary>
        /// Base method for scripting binaries
        /// </summary>
        /// <param name="connection">Source database connection</param>
        /// <param name="schemaObjects">Database objects</param>
        /// <param name="databaseName">Source database name</param>
        /// <param name="progressEvent">Script generation progress event</param>
        string ScriptObjects(ISqlConnector connection, IEnumerable<ISchemaMigrationObjectInfo> schemaObjects, string databaseName, IScriptGenerationProgressEvent progressEvent);

        /// <summary>
        /// Base method for scripting view indexes
        /// </summary>
        /// <param name="connection">Source database connection</param>
        /// <param name="schemaObjects">Database objects</param>
        /// <param name="databaseName">Source database name</param>
        /// <param name="progressEvent">Script generation progress event</param>
        string ScriptViewIndexes(ISqlConnector connection, IEnumerable<ISchemaMigrationObjectInfo> schemaObjects, string databaseName, IScriptGenerationProgressEvent progressEvent);
    }
}
