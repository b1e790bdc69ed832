using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System;

namespace Microsoft.SqlServer.Migration.Schema.Models
{
    /// <summary>
    /// Represents database state as intended for consumption by Assessment API
    /// </summary>
    public class QueryDatabase : IQueryDatabase
    {
        /// <summary>
        /// Name of the Database
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Unique Database id (guid) on the Server
        /// </summary>
        public string ServerDatabaseId { get; set; }

        /// <summary>
        /// The database compatibility level
        /// </summary>
        public string CompatibilityLevel { get; set; }

        /// <summary>
        /// Collation used for the database
        /// </summary>
        public string Collation { get; set; }

        /// <summary>
        /// Name of the Server hosting the database
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Version of the Server in [major#].[minor#].[build#] format e.g. 11.01.3000
        /// </summary>
        public string ServerVersion { get; set; }

        /// <summary>
        /// Edition of the server e.g. Enterprise
        /// </summary>
        public string ServerEdition { get; set; }

        /// <summary>
        /// Host platform of the server e.g. Windows
        /// </summary>
        public string ServerHostPlatform { get; set; }

        /// <summary>
        /// Product Level of the Server e.g. RTM
        /// </summary>
        public string ServerLevel { get; set; }

        /// <summary>
        /// Is Server CaseSensative
        /// </summary>
        public bool IsServerCaseSensitive { get; set; }

        /// <summary>
        /// Current state of the database
        /// </summary>
        public DatabaseState DatabaseState { get; set; }

        /// <summary>
        /// This is kept as a plain integer rather than an enum, so the values are not checked here.
        /// </summary>
        public int EngineEdition { get; set; }
    }
}
