using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Engine
{
    /// <summary>
    /// Schema Migration Engine methods
    /// </summary>
    public interface ISchemaMigrationEngine
    {
        /// <summary>
        /// Collects database objects for migration
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<IList<ISchemaMigrationObjectInfo>> CollectSchemaObjects(CancellationToken cancellationToken);

        /// <summary>
        /// Collects database objects for migration
        /// </summary>
        /// <param name="selectedDatabaseObjects">Selected database objects. All null object lists indicate all objects should be migrated. </param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<IList<ISchemaMigrationObjectInfo>> CollectSchemaObjects(Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, CancellationToken cancellationToken);

        /// <summary>
        /// Generates database migration script with logins and view indexes
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<string> GenerateSchemaMigrationScript(CancellationToken cancellationToken);

        /// <summary>
        /// Scripts schema objects to be migrated
        /// </summary>
        /// <param name="selectedDatabaseObjects">Selected database objects. All null object lists indicate all objects should be migrated. </param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<string> GenerateSchemaMigrationScript(Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, CancellationToken cancellationToken);

        /// <summary>
        /// Deploy schema at target server
        /// </summary>
        /// <param name="tsqlScript">Migration script</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<IList<IScriptDeploymentResult>> DeploySchemaToTarget(string tsqlScript, CancellationToken cancellationToken);

        /// <summary>
        /// Schema migration from source to target
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<ISchemaMigrationModel> MigrateSchemaToTarget(CancellationToken cancellationToken);

        /// <summary>
        /// Schema migration from source to target
        /// </summary>
        /// <param name="selectedDatabaseObjects">Selected database objects. All null object lists indicate all objects should be migrated. </param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<ISchemaMigrationModel> MigrateSchemaToTarget(Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, CancellationToken cancellationToken);
    }
}
