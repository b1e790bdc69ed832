/*
 * Exercises each migration job end to end: connecting, collecting source objects, generating the
 * script, deploying batches, full migration with and without logins, progress reporting, file
 * logging and validation. Each test builds a StandInMigration from a source script and an optional
 * target script. It then drives the Engine or a single action and inspects the returned models,
 * the script text or the target's recorded objects, logins and role members. AssertInOrder is the
 * shared check that script fragments appear in a given sequence. The logging test changes static
 * SchemaMigrationConfiguration values and puts them back before asserting, so the other tests keep
 * the defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Actions.ValidateSchema;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Contracts.Utils;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Models;
using Microsoft.SqlServer.Migration.Schema.Monitor;
using Xunit;

namespace SchemaMigration.Tests
{
    /// <summary>
    /// One test for each job of the library, through the engine (or the public class that starts
    /// the job) against the stand-in servers.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Target-side script with a schema and a Customer table, split into two batches by GO.
        /// Tests that pass it as the target expect exactly [Sales] and [Sales].[Customer] to count
        /// as already present there.
        /// </summary>
        private const string TargetWithCustomer = "CREATE SCHEMA [Sales]\nGO\nCREATE TABLE [Sales].[Customer] ([CustomerId] int NOT NULL PRIMARY KEY, [Name] nvarchar(100) NOT NULL)";

        /// <summary>
        /// Passes when each part occurs in text after the end of the previous match, using ordinal
        /// search. Example: text "ABAB" with parts "B","A" finds "B" at 1 and moves to 2, then
        /// finds "A" at 2, so it passes. Parts "B","B","B" fail on the third part, because nothing
        /// remains after position 4. The failure message includes the whole text.
        /// </summary>
        internal static void AssertInOrder(string text, params string[] parts)
        {
            int position = 0;
            foreach (var part in parts)
            {
                int found = text.IndexOf(part, position, StringComparison.Ordinal);
                Assert.True(found >= 0, $"'{part}' not found after position {position} in:\n{text}");
                // Skipping the whole match, not just one character, keeps two identical parts from
                // matching the same occurrence.
                position = found + part.Length;
            }
        }

        [Fact]
        public void Connect_OpensTheDatabase_AndRefusesAWrongPasswordOrAnUnknownServer()
        {
            var migration = new StandInMigration("");

            // The connection is already open once the object is built, with no explicit connect
            // call. It uses SQL authentication as sa.
            Assert.Equal(ConnectionState.Open, migration.SourceConnector.SqlConnection.State);
            Assert.Equal("Shop", migration.SourceConnector.SqlConnection.Database);
            Assert.Equal("sa", migration.SourceConnector.UserID);
            Assert.False(migration.SourceConnector.IsWindowsAuth);
            // 18456 is SQL Server's login-failed number, so this proves the server was reached and
            // rejected the credentials. The unknown server below only has to throw some
            // SqlException.
            var wrongPassword = Assert.Throws<SqlException>(() => SqlConnectivityHelper.CreateSqlConnection(
                $"Data Source={migration.SourceName};Initial Catalog=Shop;User ID=sa;Password=wrong"));
            Assert.Equal(18456, wrongPassword.Number);
            Assert.Throws<SqlException>(() => SqlConnectivityHelper.CreateSqlConnection("Data Source=no-such-server;Initial Catalog=Shop;User ID=sa;Password=x"));
        }

        [Fact]
        public async Task Collect_ListsTheSourceObjects_AndUnselectsThoseAlreadyOnTheTarget()
        {
            var migration = new StandInMigration(StandInMigration.Shop, TargetWithCustomer);

            var objects = await migration.Engine.CollectSchemaObjects(CancellationToken.None);

            // Collection order puts schemas first, then tables, views, functions and procedures,
            // and principals last.
            Assert.Equal(new[]
            {
                "Schema [Sales]", "Table [Sales].[Customer]", "Table [Sales].[Order]", "View [Sales].[CustomerTotals]",
                "UserDefinedFunction [Sales].[CustomerTotal]", "StoredProcedure [Sales].[GetCustomers]", "User [report_user]", "DatabaseRole [Reporting]"
            }, objects.Select(o => $"{o.ObjectType} {o.DatabaseObjectFullName}"));
            // Only the two objects TargetWithCustomer creates count as present. The Order table,
            // view, function, procedure and principals do not.
            Assert.Equal(new[] { "[Sales]", "[Sales].[Customer]" }, objects.Where(o => o.ExistInTarget).Select(o => o.DatabaseObjectFullName));
            // Holds for every object: it is selected and eligible exactly when it is absent from
            // the target, so objects already there are left out of the migration.
            Assert.All(objects, o => Assert.Equal(!o.ExistInTarget, o.IsSelectedForMigration && o.Eligibility.IsEligibleForMigration));
            var order = objects.Single(o => o.ObjectName == "Order");
            Assert.Equal($"Server[@Name='{migration.SourceName}']/Database[@Name='Shop']/Table[@Name='Order' and @Schema='Sales']", order.UrnString);
            Assert.Equal("Sales", order.SchemaName);
            // A role's URN has no Schema part, unlike the table's URN above.
            Assert.Equal($"Server[@Name='{migration.SourceName}']/Database[@Name='Shop']/Role[@Name='Reporting']", objects.Last().UrnString);
        }

        [Fact]
        public async Task GenerateScript_WritesObjectsInDependencyOrder_ThenPrincipalsPermissionsOwnershipAndViewIndexes()
        {
            // Adds two procedures to Shop: one WITH ENCRYPTION, and one that executes a procedure
            // the source does not have.
            var migration = new StandInMigration(StandInMigration.Shop
                + "\nCREATE PROCEDURE [Sales].[Secret] WITH ENCRYPTION AS SELECT 1\nGO\nCREATE PROCEDURE [Sales].[Legacy] AS EXEC [dbo].[Gone]\nGO");

            string script = await migration.Engine.GenerateSchemaMigrationScript(CancellationToken.None);

            // The expected sequence is the issue header, then objects in dependency order. The
            // encrypted procedure appears only as a scripting-error comment, while the one with
            // the missing reference is scripted as written. Users, roles, foreign keys (added WITH
            // CHECK, then checked), memberships, permissions and ownership follow, with the view's
            // index last. The one issue matches the single scripting error.
            AssertInOrder(script,
                "/* 1 issues found. */",
                "CREATE SCHEMA [Sales]",
                "CREATE TABLE [Sales].[Customer]",
                "CREATE TABLE [Sales].[Order]",
                "CREATE VIEW [Sales].[CustomerTotals]",
                "CREATE FUNCTION [Sales].[CustomerTotal]",
                "CREATE PROCEDURE [Sales].[GetCustomers]",
                "/* StoredProcedure: [Sales].[Secret] */" + Environment.NewLine + "/* Scripting error for",
                "CREATE PROCEDURE [Sales].[Legacy] AS EXEC [dbo].[Gone]",
                "CREATE USER [report_user] FOR LOGIN [report_login]",
                "CREATE ROLE [Reporting]",
                "ALTER TABLE [Sales].[Order]  WITH CHECK ADD  CONSTRAINT [FK_Order_Customer]",
                "ALTER TABLE [Sales].[Order] CHECK CONSTRAINT [FK_Order_Customer]",
                "ALTER ROLE [Reporting] ADD MEMBER [report_user]",
                "ALTER ROLE [db_datareader] ADD MEMBER [report_user]",
                "GRANT EXECUTE ON SCHEMA::[Sales] TO [Reporting] AS [dbo];",
                "ALTER AUTHORIZATION ON OBJECT::[Sales].[GetCustomers] TO [report_user];",
                "CREATE UNIQUE CLUSTERED INDEX [IX_CustomerTotals] ON [Sales].[CustomerTotals]");
            // The view's index is written once, after everything else, and not with the view.
            Assert.Equal(1, script.Split("CREATE UNIQUE CLUSTERED INDEX [IX_CustomerTotals]").Length - 1);

            // A user that is selected but not eligible is never created, so no role gets it as a member.
            var objects = await migration.Engine.CollectSchemaObjects(CancellationToken.None);
            // The user stays selected but becomes ineligible, so only the eligibility rule of the
            // membership step is tested.
            objects.Single(o => o.ObjectName == "report_user").Eligibility = new ObjectMigrationEligibility(false, "not eligible");
            var model = new SchemaMigrationModel();
            // Runs the membership step alone on the altered list. The schema grant to [Reporting]
            // is still written, and only the membership of the ineligible user is dropped.
            string roles = await new ScriptAddMembersToRolesAction(model, null).ExecuteAsync(migration.SourceConnector, migration.TargetConnector,
                "Shop", "ShopCloud", null, objects, new ScriptGenerationProgressEvent(model), CancellationToken.None);
            Assert.Contains("GRANT EXECUTE ON SCHEMA::[Sales] TO [Reporting]", roles);
            Assert.DoesNotContain("ALTER ROLE [Reporting] ADD MEMBER", roles);
        }

        [Fact]
        public async Task Deploy_RunsEachBatch_AndRecordsAFailedBatchWithoutStopping()
        {
            var migration = new StandInMigration("");
            // The script splits on GO into three batches. The trailing GO adds no fourth batch,
            // and the comment line travels with the third. The middle batch names a schema that
            // does not exist.
            string script = "CREATE SCHEMA [Sales]\nGO\nCREATE TABLE [Missing].[T] ([Id] int)\nGO\n-- comment\nCREATE TABLE [Sales].[T] ([Id] int)\nGO\n";

            var results = await migration.Engine.DeploySchemaToTarget(script, CancellationToken.None);

            // Results keep batch order, numbered from zero, and each carries the total of 3. The
            // failure in the middle does not stop the third batch.
            Assert.Equal(new[] { true, false, true }, results.Select(r => r.ExecutionSucceeded));
            Assert.Equal(new[] { 0, 1, 2 }, results.Select(r => r.CommandNumber));
            Assert.All(results, r => Assert.Equal(3, r.TotalCommandCount));
            // The failed result keeps the server's SqlException, and its message gets the
            // "Deployed failure: " prefix.
            Assert.Equal(2760, ((SqlException)results[1].Exception).Number);
            Assert.StartsWith("Deployed failure: The specified schema name \"Missing\"", results[1].ResultMessage);
            Assert.Equal("Commands completed successfully", results[2].ResultMessage);
            // The last batch's table reached the target, proving deployment went on past the
            // failure.
            Assert.NotNull(migration.Target.FindObject("Sales", "T", "Table"));
        }

        [Fact]
        public async Task Migrate_WithLoginMigration_CreatesEverythingAndTheDisabledLoginWithItsSourceSid()
        {
            var migration = new StandInMigration(StandInMigration.Shop, TargetWithCustomer);
            // Runs the full migration including logins, against a target that already holds
            // [Sales] and Customer.
            var model = await migration.MigrateWithLogins();

            Assert.Equal(MigrationStatus.Completed, model.Status);
            Assert.Empty(model.Errors);
            var login = migration.Target.Server.FindLogin("report_login");
            // The login is created disabled and must change its password, yet it keeps the SID
            // bytes read from the source.
            Assert.True(login.Disabled);
            Assert.True(login.MustChange);
            Assert.Equal(new byte[] { 10, 11, 12, 13 }, login.Sid);
            // The login is the first deployed command, ahead of the user that refers to it.
            Assert.StartsWith("CREATE LOGIN [report_login]", model.TargetDatabaseInfo.DeploymentResults[0].CommandText);
            // Ownership, role memberships, the view's index and the foreign key must all reach the
            // target.
            Assert.Equal("report_user", migration.Target.FindObject("Sales", "GetCustomers").Owner);
            Assert.Contains(("Reporting", "report_user"), migration.Target.RoleMembers);
            Assert.Contains(("db_datareader", "report_user"), migration.Target.RoleMembers);
            Assert.Single(migration.Target.FindObject("Sales", "CustomerTotals").Indexes);
            Assert.Equal("FK_Order_Customer", migration.Target.FindObject("Sales", "Order").ForeignKeys.Single().Name);
        }

        /// <summary>
        /// Records the status and both phase percentages each time progress is recalculated, before
        /// the base call, giving a history of what subscribers saw.
        /// </summary>
        private sealed class RecordingSubscriber : SchemaMigrationProgressSubscriberBase
        {
            public List<(MigrationStatus Status, double Scripted, double Deployed)> Seen { get; } = new List<(MigrationStatus, double, double)>();

            public override Progress CalculateProgress()
            {
                Seen.Add((Progress.Status, Progress.ScriptGenerationProgress.ProgressInPercentage, Progress.ScriptDeploymentProgress.ProgressInPercentage));
                return base.CalculateProgress();
            }
        }

        [Fact]
        public async Task Progress_FollowsEachPhase_CappedBelowHundredUntilEachPhaseCompletes()
        {
            var subscriber = new RecordingSubscriber();
            // The target is empty and login migration is off, so the user's batch cannot succeed.
            var migration = new StandInMigration(StandInMigration.Shop, "", subscriber);

            // Without login migration the user's login is missing on the target, so its batch fails.
            var model = await migration.Engine.MigrateSchemaToTarget(CancellationToken.None);

            Assert.Equal(MigrationStatus.CompletedWithError, model.Status);
            Assert.Contains(model.Errors, e => e.Contains("'report_login' is not a valid login"));

            var progress = subscriber.Progress;
            // The subscriber's last status is DeploymentCompleted even though the model ends
            // CompletedWithError. The failure shows up in the counts and the error list instead.
            Assert.Equal(MigrationStatus.DeploymentCompleted, progress.Status);
            // The same eight objects as in the collection test are collected and scripted.
            Assert.Equal(8, progress.ObjectsCollectionProgress.CollectedObjects.Count());
            Assert.Equal(8, progress.ScriptGenerationProgress.TotalCount);
            Assert.Equal(100, progress.ScriptGenerationProgress.ProgressInPercentage);
            Assert.Equal(100, progress.ScriptDeploymentProgress.ProgressInPercentage);
            // Every batch is counted once as succeeded or failed, and the single failure is the
            // missing login.
            Assert.Equal(progress.ScriptDeploymentProgress.TotalBatch,
                progress.ScriptDeploymentProgress.SucceededDeploymentCount + progress.ScriptDeploymentProgress.FailedDeploymentCount);
            Assert.Equal(progress.ScriptDeploymentProgress.TotalBatch, progress.ScriptDeploymentProgress.DeployedBatch);
            Assert.Contains("is not a valid login", progress.ScriptDeploymentProgress.Errors.Single());
            // The statuses must first appear in this order, one for each phase start and end.
            Assert.Equal(new[]
            {
                MigrationStatus.CollectingObjects, MigrationStatus.CollectionCompleted, MigrationStatus.GeneratingScript,
                MigrationStatus.GeneratingScriptCompleted, MigrationStatus.DeployingSchema, MigrationStatus.DeploymentCompleted
            }, subscriber.Seen.Select(s => s.Status).Distinct());
            // The samples taken before GeneratingScriptCompleted peak at 99.9, and so do the
            // deployment samples taken during DeployingSchema. A phase reaches 100 only when it
            // reports completion.
            var beforeScriptCompleted = subscriber.Seen.TakeWhile(s => s.Status != MigrationStatus.GeneratingScriptCompleted).ToList();
            Assert.Equal(99.9, beforeScriptCompleted.Max(s => s.Scripted));
            Assert.Equal(99.9, subscriber.Seen.Where(s => s.Status == MigrationStatus.DeployingSchema).Max(s => s.Deployed));
        }

        [Fact]
        public async Task Logs_AreWrittenUnderTheRootFolder_WhenLocalLoggingAndTelemetryAreOn()
        {
            // A fresh folder each run, since the "N" format gives 32 hex digits without hyphens.
            // Files left from earlier runs cannot satisfy the asserts.
            string root = Path.Combine(Path.GetTempPath(), "schema-migration-" + Guid.NewGuid().ToString("N"));
            SchemaMigrationConfiguration.ReportsAndLogsRootFolderPath = root;
            SchemaMigrationConfiguration.EnableLocalLogging = true;
            SchemaMigrationConfiguration.AllowTelemetry = true;
            try
            {
                var migration = new StandInMigration(StandInMigration.Shop);
                await migration.Engine.CollectSchemaObjects(CancellationToken.None);
                // Deploying a null script throws FailedToDeploySchemaException, which produces the
                // error-log entry checked below.
                await Assert.ThrowsAsync<FailedToDeploySchemaException>(() => migration.Engine.DeploySchemaToTarget(null, CancellationToken.None));
            }
            finally
            {
                // Reset in finally, so even a failed assertion above leaves the static settings at
                // the values the other tests rely on.
                SchemaMigrationConfiguration.ReportsAndLogsRootFolderPath = null;
                SchemaMigrationConfiguration.EnableLocalLogging = false;
                SchemaMigrationConfiguration.AllowTelemetry = false;
            }

            // Log file names carry the current UTC date as eight digits. Collection writes to the
            // event log and the failed deployment to the error log.
            string day = DateTime.UtcNow.ToString("yyyyMMdd");
            Assert.Contains("Collecting schema objects finished from Shop", Read(Path.Combine(root, "Logs", $"SchemaMigrationEvent-{day}.log")));
            Assert.Contains("DeployingSchemaFailure", Read(Path.Combine(root, "Logs", $"SchemaMigrationError-{day}.log")));
        }

        private static string Read(string path)
        {
            // FileShare.ReadWrite lets the file open even while another handle, such as the
            // logger's, still has it open for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public async Task Validate_ReportsNothingAfterAMigration_AndEachDifferenceOnceTheTargetDrifts()
        {
            var migration = new StandInMigration(StandInMigration.Shop, TargetWithCustomer);
            var model = await migration.MigrateWithLogins();

            // Validating right after a full migration leaves the status at Validating, and the
            // server, database and options checks all succeed.
            new ValidateAllSchemaAction(model, null).Execute();

            Assert.Equal(MigrationStatus.Validating, model.Status);
            Assert.True(model.TargetServerInfo.ServerValidationResult.IsSuccess);
            Assert.True(model.TargetDatabaseInfo.DatabaseValidationResult.IsSuccess);
            Assert.True(model.DatabaseOptionsValidationResult.IsSuccess);
            // Exactly one table is listed among the target's schema objects, and its clustered
            // index is on CustomerId.
            var customer = model.TargetDatabaseInfo.SchemaObjects.Single(o => o.ObjectType == DatabaseObjectType.Table);
            Assert.Equal(new[] { "CustomerId" }, customer.ClusteredIndexColumns);

            // Three separate drifts follow: the login is removed from the server, the view from
            // the database, and the compatibility level is lowered. Each produces exactly one
            // message, in the result of its own check.
            migration.Target.Server.Logins.RemoveAll(l => l.Name == "report_login");
            migration.Target.Objects.Remove(migration.Target.FindObject("Sales", "CustomerTotals"));
            migration.Target.CompatibilityLevel = 140;
            new ValidateAllSchemaAction(model, null).Execute();

            Assert.Equal(new[] { "Login [report_login] of user [report_user] does not exist on the target server." }, model.TargetServerInfo.ServerValidationResult.Messages);
            Assert.Equal(new[] { "View [Sales].[CustomerTotals] of database Shop does not exist in the target database." }, model.TargetDatabaseInfo.DatabaseValidationResult.Messages);
            Assert.Equal(new[] { "Compatibility level differs: source Version150, target Version140." }, model.DatabaseOptionsValidationResult.Messages);
        }
    }
}
