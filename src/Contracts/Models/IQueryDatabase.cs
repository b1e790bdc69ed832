namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// Flat database attributes read from a server. Unlike IDatabaseInfo it has EngineEdition but
    /// no Id or SqlConnector. ServerDatabaseId and CompatibilityLevel are strings here too, and an
    /// unset DatabaseState reads as Online.
    /// </summary>
    public interface IQueryDatabase
    {
        /// <summary>
        /// database name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// server level database id
        /// </summary>
        string ServerDatabaseId { get; set; }

        /// <summary>
        /// compatibility mode of the database
        /// </summary>
        string CompatibilityLevel { get; set; }

        /// <summary>
        /// host server name
        /// </summary>
        string ServerName { get; set; }

        /// <summary>
        /// default collation name of the database
        /// </summary>
        string Collation { get; set; }

        /// <summary>
        /// version of the host server
        /// </summary>
        string ServerVersion { get; set; }

        /// <summary>
        /// edition of the host server
        /// </summary>
        string ServerEdition { get; set; }

        /// <summary>
        /// on which host platform the host database server installed
        /// </summary>
        string ServerHostPlatform { get; set; }

        /// <summary>
        /// the min compatible version of this host server
        /// </summary>
        string ServerLevel { get; set; }

        /// <summary>
        /// flag indicates whether the server is case sensitive or not.
        /// </summary>
        bool IsServerCaseSensitive { get; set; }

        /// <summary>
        /// database state from host server
        /// </summary>
        DatabaseState DatabaseState { get; set; }

        /// <summary>
        /// Engine Edition of the database
        /// </summary>
        int EngineEdition { get; set; }
    }

}
