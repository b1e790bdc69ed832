using System.Threading;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Workflows
{
    /// <summary>
    /// Steps of a schema migration, each taking a CancellationToken. The overloads without a
    /// dictionary work on the whole source database. The ones with a dictionary work only on the
    /// object types it keys. DeploySchemaToTarget takes script text, so its input can come from
    /// GenerateSchemaMigrationScript. MigrateSchemaToTarget runs collection, scripting and
    /// deployment in one call.
    /// </summary>
    public interface ISchemaMigrationWorkflow
    {
        /// <summary>
        /// method to collect all schema objects from source database
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.IList<ISchemaMigrationObjectInfo>> CollectSchemaObjects(CancellationToken cancellationToken);

        /// <summary>
        /// method to collect schema objects from source database
        /// </summary>        
        System.Threading.Tasks.Task<System.Collections.Generic.IList<ISchemaMigrationObjectInfo>> CollectSchemaObjects(System.Collections.Generic.Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, CancellationToken cancellationToken);

        /// <summary>
        /// method to generate T-SQL script to deploy source database to target
        /// </summary>
        System.Threading.Tasks.Task<string> GenerateSchemaMigrationScript(CancellationToken cancellationToken);

        /// <summary>
        /// method to generate T-SQL schema create script from list of schema objects
        /// </summary>
        /// <param name="selectedDatabaseObjects">schema objects to pass for script creation</param>
        System.Threading.Tasks.Task<string> GenerateSchemaMigrationScript(System.Collections.Generic.Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, CancellationToken cancellationToken);

        /// <summary>
        /// method to deploy T-SQL script to target datbase
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.IList<IScriptDeploymentResult>> DeploySchemaToTarget(string tsqlScript, CancellationToken cancellationToken);

        /// <summary>
        /// method to migrate source database schema to target database in an orchestrated way
        /// </summary>
        System.Threading.Tasks.Task<ISchemaMigrationModel> MigrateSchemaToTarget(CancellationToken cancellationToken);

        /// <summary>
        /// method to migrate source database schema to target database in an orchestrated way
        /// only add the objects which are identified by userinput
        /// </summary>        
        System.Threading.Tasks.Task<ISchemaMigrationModel> MigrateSchemaToTarget(System.Collections.Generic.Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects, CancellationToken cancellationToken);

    }
}
