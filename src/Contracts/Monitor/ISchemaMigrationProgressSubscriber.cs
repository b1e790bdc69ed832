namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// Receives the migration's phase events and keeps their progress for the caller to read.
    /// </summary>
    public interface ISchemaMigrationProgressSubscriber
    {
        /// <summary>
        /// Progress of the migration so far
        /// </summary>
        Progress Progress { get; }
    }
}
