using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// Contract for the database state
    /// </summary>
    public enum DatabaseState
    {
        /// <summary>
        /// Unknown is -1, not 0, so a default DatabaseState reads as Online. Set Unknown explicitly
        /// when the state could not be read.
        /// </summary>
        Unknown = -1,
        Online = 0,
        Restoring = 1,
        Recovering = 2,
        RecoveryPending = 3,
        Suspect = 4,
        Emergency = 5,
        Offline = 6,
        Copying = 7,
        /// <summary>
        /// The numbers jump from 7 to 10. Keep every value as written and do not renumber when
        /// adding states.
        /// </summary>
        OfflineSecondary = 10
    }

    /// <summary>
    /// This interface defines the contract for database related attributes and states.
    /// </summary>
    public interface IDatabaseInfo
    {
        /// <summary>
        /// unique identifier
        /// </summary>
        string Id { get; }

        /// <summary>
        /// server level database id
        /// </summary>
        string ServerDatabaseId { get; set; }

        /// <summary>
        /// database name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// compatibility mode of the database
        /// </summary>
        string CompatibilityLevel { get; set; }

        /// <summary>
        /// default collation name of the database
        /// </summary>
        string Collation { get; set; }

        /// <summary>
        /// host server name
        /// </summary>
        string ServerName { get; set; }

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
        /// sql connector
        /// </summary>
        ISqlConnector SqlConnector { get; set; }
    }

}
