/*
 * Checks its inputs, then hands the work to a SchemaMigrationScriptBuilder, which produces the
 * script text for the given schema objects in one database. The builder is built once per instance
 * from the migration model and logger, and its result is returned unchanged. If the builder fails
 * with a ConnectionFailureException that wraps a SqlException, the inner SqlException is thrown
 * instead, so callers see the underlying SQL error. Other failures propagate as they are.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts
{

    /// <summary>
    /// This class generates the script for the requested database objects
    /// </summary>
    public sealed class ScriptDatabaseSchemaObjectsAction : IScriptDatabaseSchemaObjectsAction
    {
        /// <summary>
        /// Created in the constructor and reused by every Execute call on this instance.
        /// </summary>
        private readonly ISchemaMigrationScriptBuilder _scriptBuilder;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="model">Migration context</param>
        /// <param name="logger">Telemetry logger</param>
        public ScriptDatabaseSchemaObjectsAction(ISchemaMigrationModel model, ISchemaMigrationLogger logger)
        {
            _scriptBuilder = new SchemaMigrationScriptBuilder(model, logger);
        }

        /// <summary>
        /// Execute this action.
        /// </summary>
        /// <param name="databaseName">Database name</param>
        /// <param name="connection">SqlConnector instance.</param>
        /// <param name="schemaObjects">List of schema objects to script.</param>
        /// <param name="progressEvent">Progress Event </param>
        /// <returns></returns>
        public string Execute(string databaseName, ISqlConnector connection,
            IList<ISchemaMigrationObjectInfo> schemaObjects,
            IScriptGenerationProgressEvent progressEvent)
        {
            // An empty name is rejected the same way as null; both are reported as
            // ArgumentNullException.
            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentNullException("databaseName");
            }
            if (connection == null)
            {
                throw new ArgumentNullException("connectionInfo");
            }
            // Only null is rejected here; an empty list passes through to the builder.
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
                return _scriptBuilder.ScriptObjects(connection, schemaObjects, databaseName, progressEvent);
            }
            catch (ConnectionFailureException cfe)
            {                        
                // Only a SqlException inner exception is unwrapped; any other inner type leaves
                // the ConnectionFailureException as it is.
                if (cfe.InnerException != null && cfe.InnerException is SqlException)
                {
                    throw cfe.InnerException as SqlException;
                }
                // A connection failure without a SqlException inside is rethrown with its original
                // stack.
                throw;
            }
            catch (Exception)
            {
                // Every other exception passes through unchanged.
                throw;
            }
        }
    }
}
