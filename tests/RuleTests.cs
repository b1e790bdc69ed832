/*
 * Most tests build a StandInMigration from a T-SQL setup script, run one engine phase and check
 * the returned objects, deployment results or generated script text. A few tests call BatchParser,
 * PreprocessUsersAction or DirectedGraph directly. Each test builds its own migration, so tests
 * share no state. The error test is the exception: it reuses one migration and changes its
 * password and then its source database in sequence, so the order of those steps matters.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Contracts.Utils;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Utils;
using SqlServerStandIn;
using Xunit;

namespace SchemaMigration.Tests
{
    /// <summary>
    /// The rules the jobs rest on: batch splitting, selection, ordering, naming, permissions,
    /// login skipping, error handling and the dependency graph.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Trims each batch and drops batches that are empty after trimming, so a trailing GO or
        /// blank lines never count as a batch and the expected arrays hold only the statement text.
        /// </summary>
        private static string[] Split(string script) =>
            BatchParser.Parse(script, ParseOptions.Default).Select(b => b.Content.Trim()).Where(b => b.Length > 0).ToArray();

        [Fact]
        public void BatchParser_SplitsAtGoLinesOnly()
        {
            // A GO on its own line ends a batch. A trailing GO adds no batch once Split filters
            // out empties.
            Assert.Equal(new[] { "A", "B" }, Split("A\nGO\nB\nGO\n"));
            // The separator matches regardless of case and also splits on CRLF line endings.
            Assert.Equal(new[] { "A", "B" }, Split("A\r\ngo\r\nB\r\nGO"));
            // A GO line inside a string literal that spans lines stays part of the batch text.
            Assert.Equal(new[] { "SELECT 'x\nGO\ny'", "B" }, Split("SELECT 'x\nGO\ny'\nGO\nB"));
            // A GO inside a block comment is ignored, while a GO followed by a line comment still
            // separates batches.
            Assert.Equal(new[] { "/* a\nGO\n*/ A", "B" }, Split("/* a\nGO\n*/ A\nGO -- done\nB"));
            // GO that shares a line with other text, or that only starts a word such as GOTO, does
            // not split the script.
            Assert.Equal(new[] { "A GO\nSELECT GOTO" }, Split("A GO\nSELECT GOTO"));
            // Parse is called directly because Split discards counts. "GO 3" gives the batch
            // before it an ExecutionCount of 3, and the final batch, with no GO after it, gets 1.
            var counted = BatchParser.Parse("A\nGO 3\nB", ParseOptions.Default).ToList();
            Assert.Equal(new[] { 3, 1 }, counted.Select(b => b.ExecutionCount));
        }

        [Fact]
        public async Task Selection_KeepsListedNamesOrWholeTypes_AndLeavesOtherTypesOut()
        {
            var migration = new StandInMigration(StandInMigration.Shop);
            // The Table entry has MigrateAll false and keeps only its listed name. The View entry
            // is a default SelectedDatabaseObject, and the expected result shows it keeps every
            // view. Types with no entry contribute nothing.
            var selection = new Dictionary<DatabaseObjectType, SelectedDatabaseObject>
            {
                { DatabaseObjectType.Table, new SelectedDatabaseObject { MigrateAll = false, Names = new HashSet<string> { "[Sales].[Order]" } } },
                { DatabaseObjectType.View, new SelectedDatabaseObject() }
            };

            var objects = await migration.Engine.CollectSchemaObjects(selection, CancellationToken.None);

            // The expected order lists the table before the view.
            Assert.Equal(new[] { "[Sales].[Order]", "[Sales].[CustomerTotals]" }, objects.Select(o => o.DatabaseObjectFullName));
        }

        [Fact]
        public async Task GenerateScript_SkipsUnselectedObjectsPulledInByDependencies()
        {
            // The second script holds the Sales schema and the Customer table, and the assertions
            // below expect neither of them to reach the generated script.
            var migration = new StandInMigration(StandInMigration.Shop,
                "CREATE SCHEMA [Sales]\nGO\nCREATE TABLE [Sales].[Customer] ([CustomerId] int NOT NULL PRIMARY KEY)");

            string script = await migration.Engine.GenerateSchemaMigrationScript(CancellationToken.None);

            Assert.Contains("CREATE TABLE [Sales].[Order]", script);
            // Checks that no block comment ending with the Customer name appears, in addition to
            // the CREATE statement check on the next line.
            Assert.DoesNotContain("[Sales].[Customer] */", script);
            Assert.DoesNotContain("CREATE TABLE [Sales].[Customer]", script);
            Assert.DoesNotContain("CREATE SCHEMA", script);
        }

        [Fact]
        public void TargetUserNames_MapWindowsAccountsToTheExternalDomain()
        {
            var users = new PreprocessUsersAction();

            // A Windows user whose domain is not the server becomes account@externalDomain.
            Assert.Equal("alice@corp.com", users.GetUserNameUsedOnTarget("CORP\\alice", "CORP\\alice", "SRV", "corp.com", LoginType.WindowsUser));
            // With no external domain, the result is the account part of the login name, not the
            // database user name.
            Assert.Equal("alice", users.GetUserNameUsedOnTarget("alice_user", "CORP\\alice", "SRV", null, LoginType.WindowsUser));
            // A Windows group gives just its account name, with no domain suffix, even when the
            // login is null.
            Assert.Equal("Admins", users.GetUserNameUsedOnTarget("CORP\\Admins", null, "SRV", "corp.com", LoginType.WindowsGroup));
            // The domain matches the server name regardless of case, so the local account is kept
            // exactly as written.
            Assert.Equal("SRV\\bob", users.GetUserNameUsedOnTarget("SRV\\bob", "srv\\bob", "SRV", "corp.com", LoginType.WindowsUser));
            // SQL logins are returned unchanged, whatever the external domain.
            Assert.Equal("CORP\\carol", users.GetUserNameUsedOnTarget("CORP\\carol", "CORP\\carol", "SRV", "corp.com", LoginType.SqlLogin));
            // A name with more than one backslash is rejected.
            Assert.Throws<MalformedAccountNameException>(() => users.GetUserNameUsedOnTarget("CORP\\a\\b", null, "SRV", "corp.com", LoginType.WindowsUser));
            // Conversion requires a domain part, so a name without a backslash throws.
            Assert.Throws<MalformedAccountNameException>(() => users.ConvertWindowsNameToExternalName("alice", "corp.com"));
            // An empty server name throws, even for a SQL login.
            Assert.Throws<ArgumentNullException>(() => users.GetUserNameUsedOnTarget("u", "l", "", null, LoginType.SqlLogin));
        }

        [Fact]
        public async Task Permissions_AreScriptedAsGrantWithGrantOptionAndDeny_GrantorBeforeGrantee_RevokeRefused()
        {
            var migration = new StandInMigration(@"
CREATE TABLE [dbo].[T] ([Id] int NOT NULL PRIMARY KEY, [Secret] int NULL)
GO
CREATE ROLE [Readers]
GO
CREATE ROLE [Leads]
GO
CREATE ROLE [Auditors]
GO
GRANT SELECT ON [dbo].[T] TO [Readers] AS [Leads]
GO
GRANT SELECT ON OBJECT::[dbo].[T] TO [Leads] WITH GRANT OPTION
GO
DENY SELECT ON [dbo].[T] ([Secret]) TO [Readers]
GO
GRANT CREATE TABLE TO [Leads]
GO");
            // A revoke-state entry is added straight to the source permission list so the revoke
            // path is exercised.
            migration.Source.Permissions.Add(new PermissionEntry { State = "R", Permission = "DELETE", Class = "OBJECT", ObjectSchema = "dbo", ObjectName = "T", Grantee = "Auditors", Grantor = "dbo" });

            string script = await migration.Engine.GenerateSchemaMigrationScript(CancellationToken.None);

            // Leads must hold the grant option before it grants to Readers, so that statement must
            // come first. A grant with no explicit grantor is scripted AS [dbo], and the plain
            // object form is rewritten with OBJECT::.
            JobTests.AssertInOrder(script,
                "GRANT SELECT ON OBJECT::[dbo].[T] TO [Leads] WITH GRANT OPTION AS [dbo];",
                "GRANT SELECT ON OBJECT::[dbo].[T] TO [Readers] AS [Leads];");
            // The column list of a column-level deny is kept.
            Assert.Contains("DENY SELECT ON OBJECT::[dbo].[T] ([Secret]) TO [Readers] AS [dbo];", script);
            Assert.Contains("GRANT CREATE TABLE TO [Leads] AS [dbo];", script);
            // The revoke becomes a message in the script, and no statement names Auditors.
            Assert.Contains("Migrating permissions of state Revoke is not supported.", script);
            Assert.DoesNotContain("[Auditors] AS", script);
        }

        [Fact]
        public async Task LoginMigration_SkipsLoginsThatExistOnTheTargetByNameOrSid()
        {
            var migration = new StandInMigration(@"
CREATE LOGIN [same_name] WITH PASSWORD = 'Pa55word!1', SID = 0x01020304
GO
CREATE USER [u1] FOR LOGIN [same_name]
GO
CREATE LOGIN [same_sid] WITH PASSWORD = 'Pa55word!2', SID = 0x05060708
GO
CREATE USER [u2] FOR LOGIN [same_sid]
GO
CREATE LOGIN [new_login] WITH PASSWORD = 'Pa55word!3', SID = 0x090A0B0C
GO
CREATE USER [u3] FOR LOGIN [new_login]
GO");
            var target = migration.Target.Server;
            // The target gets one login with a matching name but a different SID, and another with
            // a different name but the SID of same_sid.
            migration.Target.Execute("CREATE LOGIN [same_name] WITH PASSWORD = 'Other!Pass1', SID = 0x11111111");
            migration.Target.Execute("CREATE LOGIN [other_name] WITH PASSWORD = 'Other!Pass2', SID = 0x05060708");
            var model = await migration.MigrateWithLogins();

            // The first three deployment results are the login commands. They are numbered 1 to 3
            // and all count as succeeded, including the two that are skipped.
            var loginResults = model.TargetDatabaseInfo.DeploymentResults.Take(3).ToList();
            Assert.All(loginResults, r => Assert.True(r.ExecutionSucceeded));
            Assert.Equal(new[] { 1, 2, 3 }, loginResults.Select(r => r.CommandNumber));
            // The existing login stays enabled. same_sid is never created because its SID already
            // exists, and only new_login is created, in a disabled state.
            Assert.False(target.FindLogin("same_name").Disabled);
            Assert.Null(target.FindLogin("same_sid"));
            Assert.True(target.FindLogin("new_login").Disabled);
        }

        /// <summary>
        /// Observes collection start and complete events only. The test expects collection to pass
        /// with it and scripting to fail.
        /// </summary>
        private sealed class CollectionOnlySubscriber : ISchemaMigrationProgressSubscriber,
            IObserver<ISchemaObjectsCollectionStartEvent>, IObserver<ISchemaObjectsCollectionCompleteEvent>
        {
            public Progress Progress { get; } = new Progress();
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(ISchemaObjectsCollectionStartEvent value) { }
            public void OnNext(ISchemaObjectsCollectionCompleteEvent value) { }
        }

        /// <summary>
        /// Implements no observer interface. The test expects collection to fail with an
        /// InvalidCastException inside the wrapper.
        /// </summary>
        private sealed class NoObserverSubscriber : ISchemaMigrationProgressSubscriber
        {
            public Progress Progress { get; } = new Progress();
        }

        [Fact]
        public async Task Errors_AreWrappedPerPhase_WhileSqlErrorsAndCancellationPassThrough()
        {
            var collectFails = new StandInMigration(StandInMigration.Shop, "", new NoObserverSubscriber());
            // Each phase wraps its failure in its own exception type and keeps the cause as
            // InnerException.
            var collectError = await Assert.ThrowsAsync<FailedToCollectObjectsException>(() => collectFails.Engine.CollectSchemaObjects(CancellationToken.None));
            Assert.IsType<InvalidCastException>(collectError.InnerException);
            Assert.StartsWith("Failed to collect database objects for Shop.", collectError.Message);

            var scriptFails = new StandInMigration(StandInMigration.Shop, "", new CollectionOnlySubscriber());
            await Assert.ThrowsAsync<FailedToScriptDatabaseObjectsException>(() => scriptFails.Engine.GenerateSchemaMigrationScript(CancellationToken.None));

            var migration = new StandInMigration(StandInMigration.Shop);
            var deployError = await Assert.ThrowsAsync<FailedToDeploySchemaException>(() => migration.Engine.DeploySchemaToTarget(null, CancellationToken.None));
            Assert.IsType<ArgumentNullException>(deployError.InnerException);
            // A token that is already cancelled escapes unwrapped. ThrowsAnyAsync also accepts
            // derived types such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => migration.Engine.MigrateSchemaToTarget(new CancellationToken(true)));

            // After the password change, the SqlException passes through unwrapped, and the test
            // expects its number to be 18456.
            migration.SourceConnector.Password = SqlConnectivityHelper.ConvertToSecureString("wrong");
            var sqlError = await Assert.ThrowsAsync<SqlException>(() => migration.Engine.GenerateSchemaMigrationScript(CancellationToken.None));
            Assert.Equal(18456, sqlError.Number);

            // Removing the source database makes the query fail. That failure arrives as
            // FailedToQueryDatabaseException inside the collection wrapper.
            migration.Source.Server.Databases.Remove(migration.Source);
            var queryError = await Assert.ThrowsAsync<FailedToCollectObjectsException>(() => migration.Engine.CollectSchemaObjects(CancellationToken.None));
            Assert.IsType<FailedToQueryDatabaseException>(queryError.InnerException);
        }

        [Fact]
        public void DirectedGraph_SortsGrantorsFirst_AndRejectsDuplicatesCyclesAndUnknownVertices()
        {
            // Vertices are listed c, a, b, but the sort follows the edges a→b→c, so each grantor
            // comes before its grantee.
            var graph = new DirectedGraph<string>(new List<string> { "c", "a", "b" });
            graph.AddEdge("a", "b");
            graph.AddEdge("b", "c");
            Assert.Equal(new[] { "a", "b", "c" }, graph.TopologicalSort());

            Assert.Throws<DuplicateVerticesException>(() => new DirectedGraph<string>(new List<string> { "a", "a" }));
            // An edge to an unknown vertex throws and leaves the graph unchanged for the cycle
            // check that follows.
            Assert.Throws<AddEdgeException>(() => graph.AddEdge("a", "z"));
            // This edge closes the cycle a→b→c→a, so the sort must throw.
            graph.AddEdge("c", "a");
            Assert.Throws<CycleDetectedException>(() => graph.TopologicalSort());

            // With the case-insensitive comparer, "B" matches vertex "b", and the result is
            // compared ignoring case.
            var ignoreCase = new DirectedGraph<string>(StringComparer.OrdinalIgnoreCase);
            ignoreCase.AddVertex("a");
            ignoreCase.AddVertex("b");
            ignoreCase.AddEdge("a", "B");
            Assert.Equal(new[] { "a", "b" }, ignoreCase.TopologicalSort(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
