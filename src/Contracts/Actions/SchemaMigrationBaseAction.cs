/*
 * Base for schema migration actions. The constructor rejects a null migration model and stores it
 * with a logger, and derived actions read both through protected properties.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using System;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions
{
    /// <summary>
    /// Defines base class for all schema migration actions
    /// </summary>
    public abstract class SchemaMigrationBaseAction
    {
        protected ISchemaMigrationModel MigrationContext { get; set; }
        protected ISchemaMigrationLogger Logger { get; set; }

        public SchemaMigrationBaseAction(ISchemaMigrationModel migrationModel, ISchemaMigrationLogger logger)
        {
            if (migrationModel == null)
            {
                throw new ArgumentNullException("migrationModel");
            }

            MigrationContext = migrationModel;
            // A null logger is replaced by a new SchemaMigrationLogger, so derived actions can log
            // without checking for null.
            Logger = logger ?? new SchemaMigrationLogger();
        }
    }
}
