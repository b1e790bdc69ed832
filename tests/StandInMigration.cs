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
        /// A schema, two tables joined by a foreign key, an indexed view, a function and a
        /// procedure reading them, and a SQL login's user in a role and in db_datareader.
        /// </summary>
        public const string Shop = @"
CREATE SCHEMA [Sales]
GO
CREATE TABLE [Sales].[Customer] ([CustomerId] int NOT NULL, [Name] nvarchar(100) NOT NULL,
    CONSTRAINT [PK_Customer] PRIMARY KEY CLUSTERED ([CustomerId]))
GO
CREATE TABLE [Sales].[Order] ([OrderId] int NOT NULL PRIMARY KEY, [CustomerId] int NOT NULL,
    CONSTRAINT [FK_Order_Customer] FOREIGN KEY ([CustomerId]) REFERENCES [Sales].[Customer] ([CustomerId]))
GO
CREATE VIEW [Sales].[OrderCount] WITH SCHEMABINDING AS
SELECT o.[CustomerId], COUNT_BIG(*) AS [Orders] FROM [Sales].[Order] AS o GROUP BY o.[CustomerId]
GO
CREATE UNIQUE CLUSTERED INDEX [IX_OrderCount] ON [Sales].[OrderCount] ([CustomerId])
GO
CREATE FUNCTION [Sales].[Orders] (@CustomerId int) RETURNS bigint AS
BEGIN RETURN (SELECT [Orders] FROM [Sales].[OrderCount] WHERE [CustomerId] = @CustomerId) END
GO
CREATE PROCEDURE [Sales].[GetCustomers] AS SELECT c.[Name], [Sales].[Orders](c.[CustomerId]) FROM [Sales].[Customer] AS c
GO
CREATE LOGIN [report_login] WITH PASSWORD = 'Rep0rt!Pass', SID = 0x0A0B0C0D
GO
CREATE USER [report_user] FOR LOGIN [report_login] WITH DEFAULT_SCHEMA = [Sales]
GO
CREATE ROLE [Reporting]
GO
ALTER ROLE [Reporting] ADD MEMBER [report_user]
GO
ALTER ROLE [db_datareader] ADD MEMBER [report_user]
GO
GRANT EXECUTE ON SCHEMA::[Sales] TO [Reporting]
GO
ALTER AUTHORIZATION ON OBJECT::[Sales].[GetCustomers] TO [report_user]
GO";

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
