namespace Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling
{
    /// <summary>
    /// This enumeration defines the error is on which level, general, server,
    /// database or files
    /// </summary>
    public enum ErrorScope
    {
        /// <summary>
        /// general scope
        /// </summary>
        General = 0,

        /// <summary>
        /// server scope
        /// </summary>
        Server,

        /// <summary>
        /// database scope
        /// </summary>
        Database,

        /// <summary>
        /// file scope
        /// </summary>
        File,

        /// <summary>
        /// every scope at once
        /// </summary>
        All
    }

}
