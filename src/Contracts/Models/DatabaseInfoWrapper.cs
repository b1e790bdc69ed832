/*
 * Holds a database's identity and server details for IDatabaseInfo. The values are copied once
 * from an IQueryDatabase at construction, together with the connector used to reach that database.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using System;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// Provides minimal implementation of IDatabaseInfo
    /// </summary>
    public abstract class DatabaseInfoWrapper : IDatabaseInfo
    {
        /// <summary>
        /// Get-only with no initializer, and the constructor below does not set it, so it reads as
        /// null.
        /// </summary>
        public string Id { get; }
        public string ServerDatabaseId { get; set; }
        public string Name { get; set; }
        public string CompatibilityLevel { get; set; }
        public string Collation { get; set; }
        public string ServerName { get; set; }
        public string ServerVersion { get; set; }
        public string ServerEdition { get; set; }
        public string ServerHostPlatform { get; set; }
        public string ServerLevel { get; set; }
        /// <summary>
        /// Not copied from the source database, so it stays false unless a caller sets it after
        /// construction.
        /// </summary>
        public bool IsServerCaseSensitive { get; set; }
        public DatabaseState DatabaseState { get; set; }
        public ISqlConnector SqlConnector { get; set; }

        /// <summary>
        /// Each property is assigned once here rather than computed on read, so later changes to
        /// the source IQueryDatabase do not show up. The connection is not checked and is stored as
        /// given, even if null.
        /// </summary>
        public DatabaseInfoWrapper(IQueryDatabase database, ISqlConnector connection)
        {
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            Name = database.Name;
            ServerDatabaseId = database.ServerDatabaseId;
            ServerVersion = database.ServerVersion;
            ServerEdition = database.ServerEdition;
            ServerHostPlatform = database.ServerHostPlatform;
            ServerLevel = database.ServerLevel;
            CompatibilityLevel = database.CompatibilityLevel;
            Collation = database.Collation;
            ServerName = database.ServerName;
            DatabaseState = database.DatabaseState;
            SqlConnector = connection;            
        }
    }
}
