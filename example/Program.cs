// The host's part: starts a source and a target stand-in server, creates the source database from
// source.sql and a target that already holds one of its tables, then runs the library's jobs.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.SqlServer.Migration.Schema.Actions.ValidateSchema;
using Microsoft.SqlServer.Migration.Schema.Contracts.Utils;
using Microsoft.SqlServer.Migration.Schema.Engine;
using Microsoft.SqlServer.Migration.Schema.Monitor;
using Microsoft.SqlServer.Migration.Schema.Utils;
using SqlServerStandIn;

// Drives one SchemaMigrationEngine through its stages in a fixed order: collect objects, generate
// the script, migrate, then validate, printing what each stage returns. The same engine and
// progress subscriber serve every call, so the progress printed after migration comes from the
// subscriber that watched all the earlier calls. Validation reads the model that
// MigrateSchemaToTarget returns, so it has to run after migration. Both databases are filled
// before the engine is built, so every stage sees the objects from source.sql and the table
// already created in the target.
const string password = "Adm1n!Pass";
var source = StandInServer.Start("example-source", "sa", password).CreateDatabase("Shop");
var target = StandInServer.Start("example-target", "admin", password, "12.0.2000.8", "SQL Azure", 5).CreateDatabase("ShopCloud");
// source.sql is split into batches, and each batch runs on its own in file order, so a batch may
// use objects that earlier batches created.
foreach (var batch in BatchParser.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "source.sql")), ParseOptions.Default))
{
    source.Execute(batch.Content);
}
// The schema has to exist before the table below can be created inside it. The target then holds
// an object that the source also has, so the output shows how an object already present in the
// target is handled.
target.Execute("CREATE SCHEMA [Sales]");
target.Execute("CREATE TABLE [Sales].[Customer] ([CustomerId] int NOT NULL PRIMARY KEY, [Name] nvarchar(100) NOT NULL)");

var sourceConnector = SqlConnectivityHelper.CreateSqlConnection($"Data Source=example-source;Initial Catalog=Shop;User ID=sa;Password={password}");
var targetConnector = SqlConnectivityHelper.CreateSqlConnection($"Data Source=example-target;Initial Catalog=ShopCloud;User ID=admin;Password={password}");
// This is a static switch, so it is set before the engine is built and every stage below runs with
// it.
SchemaMigrationConfiguration.EnableSqlLoginMigration = true;
var subscriber = new DefaultSchemaMigrationProgressSubscriber();
// The subscriber is handed to the engine here and read back after migration.
var engine = new SchemaMigrationEngine(sourceConnector, targetConnector, subscriber: subscriber);

Console.WriteLine("== Collected objects");
foreach (var obj in await engine.CollectSchemaObjects(CancellationToken.None))
{
    Console.WriteLine($"{obj.ObjectType,-20} {obj.DatabaseObjectFullName,-30} selected: {obj.IsSelectedForMigration}, in target: {obj.ExistInTarget}");
}

Console.WriteLine("== Script");
Console.WriteLine(await engine.GenerateSchemaMigrationScript(CancellationToken.None));

Console.WriteLine("== Migration");
var model = await engine.MigrateSchemaToTarget(CancellationToken.None);
foreach (var result in model.TargetDatabaseInfo.DeploymentResults)
{
    Console.WriteLine($"{(result.ExecutionSucceeded ? "ok    " : "FAILED")} {result.CommandText.Split('\n').Select(l => l.Trim()).First(l => l.Length > 0 && !l.StartsWith("/*"))} -> {result.ResultMessage}");
}
Console.WriteLine($"Status: {model.Status}");
var progress = subscriber.Progress;
Console.WriteLine($"Progress: {progress.Status}, scripted {progress.ScriptGenerationProgress.ScriptedCount} of {progress.ScriptGenerationProgress.TotalCount} " +
    $"({progress.ScriptGenerationProgress.ProgressInPercentage}%), deployed {progress.ScriptDeploymentProgress.SucceededDeploymentCount} of {progress.ScriptDeploymentProgress.TotalBatch} batches " +
    $"({progress.ScriptDeploymentProgress.ProgressInPercentage}%), first error: {progress.ScriptDeploymentProgress.Errors.FirstOrDefault() ?? "none"}");

Console.WriteLine("== Validation");
// Execute fills, on the same model, the three validation results printed below. The second
// argument is passed as null.
new ValidateAllSchemaAction(model, null).Execute();
Console.WriteLine($"Server objects:   {(model.TargetServerInfo.ServerValidationResult.IsSuccess ? "ok" : string.Join("; ", model.TargetServerInfo.ServerValidationResult.Messages))}");
Console.WriteLine($"Database objects: {(model.TargetDatabaseInfo.DatabaseValidationResult.IsSuccess ? "ok" : string.Join("; ", model.TargetDatabaseInfo.DatabaseValidationResult.Messages))}");
Console.WriteLine($"Database options: {(model.DatabaseOptionsValidationResult.IsSuccess ? "ok" : string.Join("; ", model.DatabaseOptionsValidationResult.Messages))}");
// The clustered-index action gives every table a list, which is empty for a table without a
// clustered index, so only objects that received a list are printed.
foreach (var table in model.TargetDatabaseInfo.SchemaObjects.Where(o => o.ClusteredIndexColumns != null))
{
    Console.WriteLine($"Clustered index of {table.DatabaseObjectFullName}: {string.Join(", ", table.ClusteredIndexColumns)}");
}
