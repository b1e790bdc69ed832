namespace Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling
{
    /// <summary>
    /// This enumeration defines the the severity level of the error(Informational, Warning and Error)
    /// </summary>
    public enum ErrorLevel
    {
        /// <summary>
        /// Information severity of a error
        /// </summary>
        Info = 0,

        /// <summary>
        /// Error severity of a error
        /// </summary>
        Error,

        /// <summary>
        /// Warning severity of a error
        /// </summary>
        Warning
    }

}
