using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Contracts.Utils;
using Microsoft.SqlServer.Migration.Schema.Engine;
using Microsoft.SqlServer.Migration.Schema.Utils;
using SqlServerStandIn;
using Xunit;

// The configuration is static, so tests that change it must not run beside others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SchemaMigration.Tests
{
    /// <summary>
    /// A source and a target stand-in server, each with one database built from T-SQL, connected
    /// and handed to a SchemaMigrationEngine as a host does.
    /// </summary>
    internal sealed class StandInMigration
    {
        public const string Password = "Adm1n!Pass";

        /// <summary>
        /// The example's source database: a schema, two tables joined by a foreign key, an indexed
        /// view, a function and a procedure reading them, and a SQL login's user in a role and in
        /// db_datareader.
        /// </summary>
        public static readonly string Shop = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "source.sql"));

        private static int _count;

        public StandInMigration(string sourceSql, string targetSql = "", ISchemaMigrationProgressSubscriber subscriber = null)
        {
            int n = Interlocked.Increment(ref _count);
            SourceName = "source" + n;
            Source = StandInServer.Start(SourceName, "sa", Password).CreateDatabase("Shop");
            Target = StandInServer.Start("target" + n, "admin", Password, "12.0.2000.8", "SQL Azure", 5).CreateDatabase("ShopCloud");
            Run(Source, sourceSql);
            Run(Target, targetSql);
            SourceConnector = SqlConnectivityHelper.CreateSqlConnection($"Data Source={SourceName};Initial Catalog=Shop;User ID=sa;Password={Password}");
            TargetConnector = SqlConnectivityHelper.CreateSqlConnection($"Data Source=target{n};Initial Catalog=ShopCloud;User ID=admin;Password={Password}");
            Engine = new SchemaMigrationEngine(SourceConnector, TargetConnector, null, subscriber);
        }

        public string SourceName { get; }
        public DatabaseEntry Source { get; }
        public DatabaseEntry Target { get; }
        public ISqlConnector SourceConnector { get; }
        public ISqlConnector TargetConnector { get; }
        public SchemaMigrationEngine Engine { get; }

        /// <summary>Migrates with SQL login migration switched on for this call only.</summary>
        public async Task<ISchemaMigrationModel> MigrateWithLogins()
        {
            SchemaMigrationConfiguration.EnableSqlLoginMigration = true;
            try
            {
                return await Engine.MigrateSchemaToTarget(CancellationToken.None);
            }
            finally
            {
                SchemaMigrationConfiguration.EnableSqlLoginMigration = false;
            }
        }

        public static void Run(DatabaseEntry database, string script)
        {
            foreach (var batch in BatchParser.Parse(script, ParseOptions.Default))
            {
                database.Execute(batch.Content);
            }
        }
    }
}
