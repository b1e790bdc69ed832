/*
 * Fills a schema migration model with database and server metadata for a source and a target
 * connection. CollectSqlMetadataAsync checks cancellation and its arguments, queries the source,
 * then the target, then reads the target's external principals to find a domain name, and finally
 * builds server info from the version string of each query. QueryDatabaseAsync binds the
 * connection's current database name into the metadata query, and LoadData turns the single
 * matching row into a QueryDatabase or throws when there is none. Connections are used as passed
 * in; this code never opens or closes them, only the commands and readers it creates.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Collectors;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Models;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;
using Microsoft.SqlServer.Migration.Schema.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.SqlServer.Migration.Schema.Actions
{
    /// <summary>
    /// Collector to collect sql metadata of source and target connections
    /// </summary>
    public class SqlMetadataCollector : ISqlMetadataCollector
    {
        /// <summary>
        /// Query to get database metadata
        /// </summary>
        private const string SqlSelectDatabaseQueryText = @"
            declare @host_platform nvarchar(max)
            set @host_platform = 'Windows'
            if exists (select * from sys.system_views where name = 'dm_os_host_info')
            begin
                -- This system view only exists in SQL Server 2017 and above. If it doesn't
                -- exist, we can assume the host platform is Windows.
                select @host_platform = host_platform from sys.dm_os_host_info;
            end

            select 
                db.name as database_name,
                db.database_id as database_id,
                cast(db.compatibility_level as int) as database_compatibility_level,
                db.collation_name as database_collation,
                SERVERPROPERTY ('servername') as server_name,
                SERVERPROPERTY('productversion') as instance_version,
                SERVERPROPERTY ('edition') as instance_edition,
                SERVERPROPERTY ('productlevel') as instance_level,
                SERVERPROPERTY ('EngineEdition') as engine_edition,
                @host_platform as host_platform,
                db.state as database_state
            from sys.databases db
            where db.name = @DbName";

        /// <summary>
        /// Lists the names of database principals of external user or external group type; only the
        /// target connection runs it, and its results feed the domain-name lookup.
        /// </summary>
        private const string SqlSelectExternalDatabasePrincipalsQueryText = @"
            SELECT name
            FROM sys.database_principals 
            WHERE type_desc = 'EXTERNAL_USER' OR type_desc = 'EXTERNAL_GROUP'";

        /// <summary>
        /// Constructor for SqlMetadataCollector
        /// </summary>
        public SqlMetadataCollector()
        {

        }

        /// <summary>
        /// Method to collect sql metadata for source and target
        /// </summary>
        /// <param name="sourceConnection">Source sql connector</param>
        /// <param name="targetConnection">Target sql connector</param>
        /// <param name="migrationModel">Schema migration model</param>
        /// <param name="cancellationToken">Cancellation token to support cancel sql metadata collection process</param>
        /// <returns>Task for collect sql metadata</returns>
        public async Task CollectSqlMetadataAsync(ISqlConnector sourceConnection, ISqlConnector targetConnection, ISchemaMigrationModel migrationModel, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the arguments, so a call with a cancelled token
            // throws OperationCanceledException even when an argument is also null.
            cancellationToken.ThrowIfCancellationRequested();

            // The model is checked first, then the source, then the target, so with several nulls
            // the exception names the earliest one in that order.
            if (migrationModel == null)
            {
                throw new ArgumentNullException("featureDiscoveryContext");
            }
            if (sourceConnection == null)
            {
                throw new ArgumentNullException("sourceConnection");
            }
            if (targetConnection == null)
            {
                throw new ArgumentNullException("targetConnection");
            }

            // The source is fully queried before the target is touched; if this call throws, none
            // of the model's properties set below are replaced.
            var sourceDatabase = await QueryDatabaseAsync(sourceConnection.SqlConnection, cancellationToken);
            // The info object gets both the queried row and the connector it came from, so later
            // steps can reach the source connection through the model.
            migrationModel.SourceDatabaseInfo = new SourceDatabaseInfo(sourceDatabase, sourceConnection);
            migrationModel.SourceDatabaseInfo.SqlConnector = sourceConnection;

            // The same metadata query runs on the target, scoped by the target connection's own
            // current database.
            var targetDatabase = await QueryDatabaseAsync(targetConnection.SqlConnection, cancellationToken);
            // Null when the target has no external principal whose name contains '@'; for
            // principals "x@Corp" and "y@CORP" the result is "corp".
            string serverExternalGroupName = await GetTargetExternalDomainName(targetConnection.SqlConnection, cancellationToken);
            // The domain name travels only with the target info, which is what later user
            // processing can map Windows accounts onto.
            migrationModel.TargetDatabaseInfo = new TargetDatabaseInfo(targetDatabase, targetConnection, serverExternalGroupName);
            migrationModel.TargetDatabaseInfo.SqlConnector = targetConnection;

            // Server info carries just the connector and the instance_version string from each
            // side's query, which is null when SERVERPROPERTY returned NULL.
            migrationModel.SourceServerInfo = new ServerInfo { SqlConnector = sourceConnection, ServerVersion = sourceDatabase.ServerVersion };
            migrationModel.TargetServerInfo = new TargetServerInfo { SqlConnector = targetConnection, ServerVersion = targetDatabase.ServerVersion };
        }

        /// <summary>
        /// Method to connect to database and query database metadata
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="cancellationToken">Cancellation token to support cancel query database metadata process</param>
        /// <returns>Task to query database metadata</returns>
        private async Task<IQueryDatabase> QueryDatabaseAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            // The command is disposed after the row is read, but the connection stays open for the
            // following queries on it.
            using (DbCommand dbCommand = connection.CreateCommand())
            {
                dbCommand.CommandText = SqlSelectDatabaseQueryText;
                // Filtering sys.databases by connection.Database makes the row describe whatever
                // database the connection is currently in.
                dbCommand.AddParameter("DbName", connection.Database, DbType.String);
                return await LoadData(connection, dbCommand, cancellationToken);
            }
        }

        /// <summary>
        /// Load database metadata from database with db command to connect
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="dbCommand">Database command</param>
        /// <param name="cancellationToken">Cancellation token to support cancel load database metadata process</param>
        /// <returns>Task to load database metadata</returns>
        private async Task<IQueryDatabase> LoadData(DbConnection connection, DbCommand dbCommand, CancellationToken cancellationToken)
        {
            // The reader is disposed before the method returns or throws, freeing the connection
            // for the next command.
            using (DbDataReader sqlReader = await dbCommand.ExecuteReaderAsync(cancellationToken))
            {
                // Only the first row is read; database names are unique in sys.databases, so the
                // query yields one row or none.
                if (await sqlReader.ReadAsync(cancellationToken))
                {
                    // Text columns map DBNull to null and go through the invariant culture, so a
                    // compatibility level of 150 becomes "150" on any locale; a NULL state becomes
                    // Unknown, a NULL engine edition becomes 0, and the tinyint state is cast
                    // straight to the DatabaseState enum.
                    return new QueryDatabase()
                    {
                        Name = DBNull.Value.Equals(sqlReader["database_name"]) ? null : Convert.ToString(sqlReader["database_name"], CultureInfo.InvariantCulture),
                        ServerDatabaseId = DBNull.Value.Equals(sqlReader["database_id"]) ? null : Convert.ToString(sqlReader["database_id"], CultureInfo.InvariantCulture),
                        CompatibilityLevel = DBNull.Value.Equals(sqlReader["database_compatibility_level"]) ? null : Convert.ToString(sqlReader["database_compatibility_level"], CultureInfo.InvariantCulture),
                        Collation = DBNull.Value.Equals(sqlReader["database_collation"]) ? null : Convert.ToString(sqlReader["database_collation"], CultureInfo.InvariantCulture),
                        ServerName = DBNull.Value.Equals(sqlReader["server_name"]) ? null : Convert.ToString(sqlReader["server_name"], CultureInfo.InvariantCulture),
                        ServerVersion = DBNull.Value.Equals(sqlReader["instance_version"]) ? null : Convert.ToString(sqlReader["instance_version"], CultureInfo.InvariantCulture),
                        ServerEdition = DBNull.Value.Equals(sqlReader["instance_edition"]) ? null : Convert.ToString(sqlReader["instance_edition"], CultureInfo.InvariantCulture),
                        ServerHostPlatform = DBNull.Value.Equals(sqlReader["host_platform"]) ? null : Convert.ToString(sqlReader["host_platform"], CultureInfo.InvariantCulture),
                        ServerLevel = DBNull.Value.Equals(sqlReader["instance_level"]) ? null : Convert.ToString(sqlReader["instance_level"], CultureInfo.InvariantCulture),
                        DatabaseState = DBNull.Value.Equals(sqlReader["database_state"]) ? DatabaseState.Unknown : (DatabaseState)Convert.ToByte(sqlReader["database_state"]),
                        EngineEdition = DBNull.Value.Equals(sqlReader["engine_edition"]) ? (short)0 : Convert.ToInt16(sqlReader["engine_edition"])
                    };
                }
            }

            // Reached when no row matched, for example when the connection's current database is
            // not visible in sys.databases.
            throw new FailedToQueryDatabaseException();
        }

        /// <summary>
        /// Load database external principals from database with db command to connect
        /// </summary>
        /// <param name="dbCommand">Database command</param>
        /// <param name="cancellationToken">Cancellation token to support cancel load database external principals process</param>
        /// <returns>Task to load database external principals</returns>
        private async Task<IList<string>> LoadExternalDatabasePrincipals(DbCommand dbCommand, CancellationToken cancellationToken)
        {
            // All rows are read into a list before any parsing, so the reader is closed when the
            // caller starts working on the names.
            using (DbDataReader sqlReader = await dbCommand.ExecuteReaderAsync(cancellationToken))
            {
                // An empty list, not null, is returned when the target has no external principals.
                var principalNames = new List<string>();
                while (await sqlReader.ReadAsync(cancellationToken))
                {
                    principalNames.Add(Convert.ToString(sqlReader["name"]));
                }

                return principalNames;
            }
        }

        /// <summary>
        /// Connect to database and get external domain name
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="cancellationToken">Cancellation token to support cancel get target external domain process</param>
        /// <returns>External domain name string</returns>
        private async Task<string> GetTargetExternalDomainName(DbConnection connection, CancellationToken cancellationToken)
        {
            // This command is disposed after the names are read, while the connection remains in
            // use.
            using (DbCommand dbCommand = connection.CreateCommand())
            {
                dbCommand.CommandText = SqlSelectExternalDatabasePrincipalsQueryText;

                // The principal names arrive in the order the server returns them, since the query
                // has no ORDER BY.
                IList<string> principalNames = await LoadExternalDatabasePrincipals(dbCommand, cancellationToken);

                // Names without '@' become null and are dropped; Distinct compares
                // case-insensitively and keeps the first spelling, which is then lowercased, so
                // "a@Corp", "b@CORP" and "grp" reduce to a single "corp".
                IEnumerable<string> distinctDomainNames = principalNames.Select(ToDomainName)
                                                                        .Where(s => s != null)
                                                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                                                        .Select(s => s.ToLowerInvariant());

                // Only the first distinct domain is returned, so when several domains exist the
                // choice follows server row order; no domains gives null.
                return distinctDomainNames.FirstOrDefault();
            }
        }

        /// <summary>
        /// Convert principal name to domain name
        /// </summary>
        /// <param name="principalName">Database pricipal name</param>
        /// <returns>External domain name</returns>
        private string ToDomainName(string principalName)
        {
            // A principal without '@' carries no domain part and is skipped by the caller's null
            // filter.
            if (!principalName.Contains('@'))
            {
                return null;
            }

            // The text after the last '@' is taken, so "a@b@c" yields "c".
            return principalName.Split('@').LastOrDefault();
        }
    }
}
