using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts
{
    /// <summary>
    /// Interface for action for scripting database schema objects.
    /// </summary>
    public interface IScriptDatabaseSchemaObjectsAction
    {
        /// <summary>
        /// Scripts schema objects to be migrated.
        /// </summary>
        /// <param name="databaseName">Database name</param>
        /// <param name="connection">Database connection</param>
        /// <param name="schemaObjects">List of schema objects to script</param>
        /// <param name="progressEvent">Script generation progress event</param>
        string Execute(string databaseName, ISqlConnector connection, IList<ISchemaMigrationObjectInfo> schemaObjects, IScriptGenerationProgressEvent progressEvent);
    }
}
