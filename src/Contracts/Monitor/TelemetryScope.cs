namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// This enumeration defines the telemetry scope, with which
    /// implementor could categorize the telemetry message with
    /// less efforts
    /// </summary>
    public enum TelemetryScope
    {

        #region Use cases related scope("MetadataCollection", "TransientErrorRetry", "MigrateLogins", "MigrateServerRoles", "SchemaObjectsCollection", "SchemaObjectsScripting","SchemaObjectsDeploying","GetDependency")
        /// <summary>
        /// metadata collection scope
        /// </summary>
        MetadataCollection,

        /// <summary>
        /// transient error retry life cycle
        /// </summary>
        TransientErrorRetry,

        /// <summary>
        /// MigrateLogins life cycle
        /// </summary>
        MigrateLogins,
                
        /// <summary>
        /// MigrateServerRoles life cycle
        /// </summary>
        MigrateServerRoles,


        /// <summary>
        /// ExportAllServerObjects/schema objects collection life cycle
        /// </summary>
        SchemaObjectsCollection,

        /// <summary>
        /// ExportAllServerObjects/schema objects scripting life cycle
        /// </summary>
        SchemaObjectsScripting,

        /// <summary>
        /// ExecuteScript/schema objects deployment life cycle
        /// </summary>
        SchemaObjectsDeploying,

        /// <summary>
        /// get dependency result life cycle
        /// </summary>
        GetDependency,
        #endregion Use cases related scope

        #region Message related scope("Info", "Warn", "Error")

        /// <summary>
        /// information scope
        /// </summary>
        Info,

        /// <summary>
        /// warning scope
        /// </summary>
        Warn,

        /// <summary>
        /// error scope
        /// </summary>
        Error,

        #endregion Message related scope

        /// <summary>
        /// validating the migrated schema objects
        /// </summary>
        SchemaObjectsValidation
    }

}
