namespace Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling
{
    /// <summary>
    /// This enumeration defines the identifiers of the errors raised during the schema migration.
    /// </summary>
    public enum ErrorID
    {
        /// <summary>
        /// Represent the Sql connectivity error.
        /// </summary>
        SqlConnectivity = 0,

        /// <summary>
        /// Represent the wait operation is timeout win32 error.
        /// </summary>
        WaitOperationTimeoutWin32,

        /// <summary>
        /// Represent the transient exception retry error.
        /// </summary>
        TransientExceptionRetry,

        /// <summary>
        /// Represent the get schema object error.
        /// </summary>
        CollectObjectsFailure,

        /// <summary>
        /// Represent the scripting metadata error.
        /// </summary>
        ScriptingObjectsFailure,

        /// <summary>
        /// Represent the deploy schema error.
        /// </summary>
        DeployingSchemaFailure,

        /// <summary>
        /// Represent the validate schema error.
        /// </summary>
        ValidatingSchemaFailure
    }
}
