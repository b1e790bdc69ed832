using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using System.Data.SqlClient;


namespace Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts
{
    /// <summary>
    /// This class generate DDL scripts for all view indexes for a given set of
    /// views filtered down by desired schemas.
    /// </summary>
    public class ScriptViewIndexesAction : IScriptViewIndexesAction
    {
        /// <summary>
        /// Built once per instance; the same builder type is used for object scripts and view index
        /// scripts.
        /// </summary>
        private readonly ISchemaMigrationScriptBuilder _scriptBuilder;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="model">Migration context</param>
        /// <param name="logger">Telemetry</param>
        public ScriptViewIndexesAction(ISchemaMigrationModel model, ISchemaMigrationLogger logger)
        {
            _scriptBuilder = new SchemaMigrationScriptBuilder(model, logger);
        }

        /// <summary>
        /// Executes view index Ddl generation.
        /// </summary>
        /// <param name="databaseName">Database name</param>
        /// <param name="connection">Sql connector</param>
        /// <param name="schemaObjects">Objects as previously obtained by the ExtractSchemaAction.</param>
        /// <param name="progressEvent">Progress and status reporter trigger</param>
        /// <returns></returns>
        public string Execute(string databaseName, ISqlConnector connection, IEnumerable<ISchemaMigrationObjectInfo> schemaObjects,
            IScriptGenerationProgressEvent progressEvent)
        {
            // An empty database name counts as missing and throws ArgumentNullException, as null
            // does.
            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentNullException("databaseName");
            }
            if (connection == null)
            {
                throw new ArgumentNullException("connectionInfo");
            }
            if (schemaObjects == null)
            {
                throw new ArgumentNullException("schemaObjects");
            }
            if (progressEvent == null)
            {
                throw new ArgumentNullException("progressEvent");
            }
            try
            {
                // Exceptions from the builder propagate unchanged; neither catch clause wraps or
                // logs them.
                return _scriptBuilder.ScriptViewIndexes(connection, schemaObjects, databaseName, progressEvent);
            }
            catch (SqlException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
