/*
 * Collects raw schema objects from a single database and turns them into migration object infos
 * that start out eligible and selected. Each object's SMO type is found from its URN and mapped to
 * DatabaseObjectType by class name. A non-empty selection dictionary keeps only objects of listed
 * types that are either marked MigrateAll or whose full name is in Names. SqlAssembly objects are
 * always removed before the result is built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Migration.Schema.Collectors;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.CollectObjects;

using Microsoft.SqlServer.Migration.Schema.Contracts.Collectors;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Models;

namespace Microsoft.SqlServer.Migration.Schema.Actions.CollectObjects
{
    /// <summary>
    /// Collect database schema objects action
    /// </summary>
    public class CollectDatabaseSchemaObjectsAction : ICollectDatabaseSchemaObjectsAction
    {
        private readonly ISqlDatabaseSchemaObjectsCollector schemaObjectsCollector;
        /// <summary>
        /// An empty dictionary means no filtering; a non-empty one keeps only the types it
        /// contains.
        /// </summary>
        private readonly Dictionary<DatabaseObjectType, SelectedDatabaseObject> _selectedDatabaseObjects;
        
        /// <summary>
        /// Creates new instance of the <see cref="CollectDatabaseSchemaObjectsAction"/> class.
        /// </summary>
        /// <param name="selectedDatabaseObjects">Selected objects for migration, null value means all objects will be migrated.</param>
        public CollectDatabaseSchemaObjectsAction(Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects = null)
        {
            schemaObjectsCollector = new SqlDatabaseSchemaObjectsCollector();
            // Null is turned into an empty dictionary, so a missing selection disables filtering.
            _selectedDatabaseObjects = selectedDatabaseObjects ?? new Dictionary<DatabaseObjectType, SelectedDatabaseObject>();
        }

        /// <summary>
        /// Executes the action of collecting database schema objects
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="database">Database object</param>
        /// <param name="cancellationToken">Cancellation token</param>        
        /// <returns>Database objects</returns>
        public async Task<IList<ISchemaMigrationObjectInfo>> ExecuteAsync(DbConnection connection, IDatabaseInfo database, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the argument check, so a cancelled token wins over a
            // null database.
            cancellationToken.ThrowIfCancellationRequested();

            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }
            try
            {
                var collectedObjects = await schemaObjectsCollector.CollectAsync(connection, database.ServerVersion, database.Name, cancellationToken);

                // The projection is lazy and only runs at the ToList below, still inside the try,
                // so URN parsing errors surface there.
                var schemaMigrationObjects = collectedObjects.Select(obj =>
                {
                    var urn = new Urn(obj.UrnString);
                    // SMO maps the URN skeleton to its object class, whose name is then mapped
                    // onto the enum.
                    var type = SqlSmoObject.GetTypeFromUrnSkeleton(urn);

                    return new SchemaMigrationObjectInfo
                    {
                        ObjectType = ToDatabaseObjectType(type),
                        ObjectName = obj.ObjectName,
                        SchemaName = obj.SchemaName,
                        UrnString = obj.UrnString,
                        Eligibility = new ObjectMigrationEligibility(true, Resources.EligibleMessage),
                        IsSelectedForMigration = true
                    };
                });

                if (_selectedDatabaseObjects != null && _selectedDatabaseObjects.Count > 0)
                {
                    // Example: {Table: MigrateAll false, Names holding table A's full name} keeps
                    // table A, drops every other table and every object of an unlisted type.
                    schemaMigrationObjects = schemaMigrationObjects.Where(obj =>
                        _selectedDatabaseObjects.ContainsKey(obj.ObjectType) && (_selectedDatabaseObjects[obj.ObjectType].MigrateAll ||
                                                                                 _selectedDatabaseObjects[obj.ObjectType].Names.Contains(obj.DatabaseObjectFullName)));
                }

                // Assemblies are dropped whatever the selection says, and ToList makes the result
                // a concrete list so the lazy query runs only once.
                return schemaMigrationObjects.Where(obj => obj.ObjectType != DatabaseObjectType.SqlAssembly).ToList<ISchemaMigrationObjectInfo>();
            }
            catch (OperationCanceledException)
            {
                throw;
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

        private DatabaseObjectType ToDatabaseObjectType(Type objectType)
        {
            DatabaseObjectType type = DatabaseObjectType.Unknown;
            // The SMO class name must equal a DatabaseObjectType member name exactly, since this
            // overload compares case-sensitively.
            Enum.TryParse<DatabaseObjectType>(objectType.Name, out type);
            return type;
        }
    }
}
