using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Monitor;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;
using Microsoft.SqlServer.Management.Smo;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// Statuses are declared in run order: collection, scripting, deployment, then a final state.
    /// NotStarted must stay 0 because that is also the value of an unset Status. Reordering the
    /// members changes any comparison made on their numbers.
    /// </summary>
    public enum MigrationStatus
    {
        /// <summary>
        /// as it is, don't change the start to 1, start with 0
        /// migration not started
        /// </summary>
        NotStarted = 0,

        /// <summary>
        /// current status is collecting database objects
        /// </summary>
        CollectingObjects,

        /// <summary>
        /// completed the collection database objects
        /// </summary>
        CollectionCompleted,

        /// <summary>
        /// generating t-sql script
        /// </summary>
        GeneratingScript,

        /// <summary>
        /// t-sql script done
        /// </summary>
        GeneratingScriptCompleted,

        /// <summary>
        /// deploying the t-sql script to target platform
        /// </summary>
        DeployingSchema,

        /// <summary>
        /// completed the t-sql script deployment
        /// </summary>
        DeploymentCompleted,

        /// <summary>
        /// migration completed, migration with this state can't undone
        /// </summary>
        Completed,

        /// <summary>
        /// schema migrated with some errors
        /// </summary>
        CompletedWithError,

        /// <summary>
        /// validating the migrated schema on the target
        /// </summary>
        Validating
    }

    /// <summary>
    /// Represents current locical step in GenerateSchemaCreationScript function 
    /// </summary>
    public enum ScriptGenerationInternalStatus
    {
        /// <summary>
        /// not started yet
        /// </summary>
        NotStarted,

        /// <summary>
        /// prefetching objects
        /// </summary>
        PrefetchObjects,

        /// <summary>
        /// getting the dependecies
        /// </summary>
        GetDependency,

        /// <summary>
        /// scripting the database objects
        /// </summary>
        ScriptObjects,

        /// <summary>
        /// Scripting view and indexes
        /// </summary>
        ScriptViewIndexes,

        /// <summary>
        /// Scripting ownership on database
        /// </summary>
        ScriptOwnership,

        /// <summary>
        /// completed
        /// </summary>
        Completed
    }
}
