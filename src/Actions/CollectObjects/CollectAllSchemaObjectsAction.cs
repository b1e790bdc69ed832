/*
 * Collects schema objects from both the source and target databases and marks source objects that
 * already exist in the target so they are not migrated. ExecuteAsync sets the shared
 * MigrationContext status and subscribes its Subscriber to the start and complete events. It then
 * notifies start observers, gathers metadata, and runs the per-database collector on the source
 * and then on the target. After comparing the two lists, it stores both on the context, marks the
 * status completed, notifies complete observers, logs telemetry and returns the source list.
 * Cancellation passes through unchanged, SQL errors are logged and rethrown, and any other failure
 * is logged and wrapped in FailedToCollectObjectsException.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.SqlServer.Migration.Schema.Contracts.Actions;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.CollectObjects;
using Microsoft.SqlServer.Migration.Schema.Contracts.Collectors;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Models;
using Microsoft.SqlServer.Migration.Schema.Monitor;
using Microsoft.SqlServer.Migration.Schema.Telemetry;

namespace Microsoft.SqlServer.Migration.Schema.Actions.CollectObjects
{
    /// <summary>
    /// Collects all Schema Objects from Source database
    /// </summary>
    public sealed class CollectAllSchemaObjectsAction : SchemaMigrationBaseAction, ICollectAllSchemaObjectsAction
    {
        /// <summary>
        /// The same instance, with the same selection filter, collects from both source and target,
        /// so only target objects that pass the filter take part in the existence check.
        /// </summary>
        private readonly ICollectDatabaseSchemaObjectsAction _collectDatabaseSchemaObjectsAction;
        private readonly ISqlMetadataCollector _metadataCollector;
        private ISqlConnector _sourceConnection;
        private ISqlConnector _targetConnection;

        /// <summary>
        /// Intializes new instance of the <see cref="CollectAllSchemaObjectsAction" /> class.
        /// </summary>
        /// <param name="sourceConnection">Source database connection</param>
        /// <param name="targetConnection">Target database connection</param>
        /// <param name="migrationModel">Schema migration model to keep the state</param>
        /// <param name="logger">Logger to log events</param>
        /// <param name="selectedDatabaseObjects">If only selected objects are need to be selected, else all objects will be migrated</param>
        public CollectAllSchemaObjectsAction(ISqlConnector sourceConnection,
            ISqlConnector targetConnection,
            ISchemaMigrationModel migrationModel,
            ISchemaMigrationLogger logger,
            Dictionary<DatabaseObjectType, SelectedDatabaseObject> selectedDatabaseObjects = null)
            : base(migrationModel, logger)
        {
            _collectDatabaseSchemaObjectsAction = new CollectDatabaseSchemaObjectsAction(selectedDatabaseObjects);
            _metadataCollector = new SqlMetadataCollector();

            _sourceConnection = sourceConnection;
            _targetConnection = targetConnection;
        }

        /// <summary>
        /// Executes the action of Collecting database schema objects
        /// </summary>
        /// <param name="cancellationToken">A cancellation token</param>
        public async Task<IList<ISchemaMigrationObjectInfo>> ExecuteAsync(CancellationToken cancellationToken)
        {
            try
            {
                // This check runs before any context state is changed, so a run cancelled up front
                // leaves Status as it was.
                cancellationToken.ThrowIfCancellationRequested();

                // 0: Update state
                MigrationContext.Status = MigrationStatus.CollectingObjects;

                // 1: Subscribe to events
                MigrationContext.Monitor.Subscribe((IObserver<ISchemaObjectsCollectionStartEvent>)MigrationContext.Subscriber);
                // Subscriber is cast to each observer interface; if it does not implement one, the
                // InvalidCastException is caught by the general handler below and wrapped.
                MigrationContext.Monitor.Subscribe((IObserver<ISchemaObjectsCollectionCompleteEvent>)MigrationContext.Subscriber);

                // 2: Collect Metadata First
                var startEvent = new SchemaObjectsCollectionStartEvent(MigrationContext);
                var completeEvent = new SchemaObjectsCollectionCompleteEvent(MigrationContext);

                // Start observers are notified before any database work, so they fire even if
                // metadata collection then fails.
                MigrationContext.Monitor.ObjectsCollectionStartObservers.ForEach(o => o.OnNext(startEvent));

                // Metadata collection receives the whole context, and the following calls read
                // SourceDatabaseInfo and TargetDatabaseInfo from it, whose ServerVersion and Name
                // the per-database collector uses.
                await _metadataCollector.CollectSqlMetadataAsync(_sourceConnection, _targetConnection, MigrationContext,
                    cancellationToken);

                // 3: Collect Objects
                var collectedObjectsFromSource = await _collectDatabaseSchemaObjectsAction.ExecuteAsync(_sourceConnection.SqlConnection, MigrationContext.SourceDatabaseInfo, cancellationToken);
                var targetObjects = await _collectDatabaseSchemaObjectsAction.ExecuteAsync(_targetConnection.SqlConnection, MigrationContext.TargetDatabaseInfo, cancellationToken);

                // This mutates the source objects in place, so the list stored and returned below
                // already carries the ExistInTarget and eligibility changes.
                CheckIfSourceObjectsExistInTarget(collectedObjectsFromSource, targetObjects);

                // 4: Return objects that need to be migrated
                MigrationContext.SourceDatabaseInfo.SchemaObjects = collectedObjectsFromSource;
                MigrationContext.TargetDatabaseInfo.SchemaObjects = targetObjects;
                MigrationContext.Status = MigrationStatus.CollectionCompleted;

                MigrationContext.Monitor.ObjectsCollectionCompleteObservers.ForEach(o => o.OnNext(completeEvent));

                // The telemetry data source is read through the context's SourceDatabaseInfo
                // connector, not _sourceConnection.
                Logger.Log(
                    new CollectingObjectsFinishedTelemetryEvent(MigrationContext.SourceDatabaseInfo.SqlConnector.SqlConnection.DataSource, MigrationContext.SourceDatabaseInfo.Name, collectedObjectsFromSource.Count, collectedObjectsFromSource));

                return collectedObjectsFromSource;
            }
            catch (OperationCanceledException)
            {
                // Rethrown before the general handler can wrap it, so callers can still tell
                // cancellation apart from failure.
                throw;
            }
            catch (SqlException sqlException)
            {
                // SQL errors are recorded as database-scope connectivity errors and then rethrown
                // with their own type.
                var errorModel = new SqlConnectivityErrorModel(sqlException, ErrorScope.Database);
                Logger.Log(errorModel, ErrorLevel.Error, TelemetryScope.SchemaObjectsCollection);

                throw sqlException;
            }
            catch (Exception ex)
            {
                // The null-conditional chain lets the database name be null here rather than
                // throwing a second exception while handling the first.
                var collectObjectsException = new FailedToCollectObjectsException(_sourceConnection?.SqlConnection?.Database, ex);
                var errorModel = new FailedToCollectObjectsErrorModel(ex, ErrorScope.Database);
                Logger.Log(errorModel, ErrorLevel.Error, TelemetryScope.SchemaObjectsCollection);
                throw collectObjectsException;
            }
        }

        /// <summary>
        /// Matches on both object type and full name, so a view and a table with the same full name
        /// are not treated as the same object.
        /// </summary>
        private void CheckIfSourceObjectsExistInTarget(IList<ISchemaMigrationObjectInfo> sourceObjects,
            IList<ISchemaMigrationObjectInfo> targetObjects)
        {
            // Example: target Table A, Table B and View V become {Table: {A, B}, View: {V}};
            // duplicate names collapse, and names compare with the default case-sensitive string
            // comparer.
            var targetObjectsDictionary = targetObjects.GroupBy(o => o.ObjectType).ToDictionary(g => g.Key, g => new HashSet<string>(g.ToList().Select(o => o.DatabaseObjectFullName)));

            // An empty target leaves every source object untouched.
            if (!targetObjectsDictionary.Any())
                return;

            foreach (var sourceObject in sourceObjects)
            {
                if (targetObjectsDictionary.ContainsKey(sourceObject.ObjectType) && targetObjectsDictionary[sourceObject.ObjectType].Contains(sourceObject.DatabaseObjectFullName))
                {
                    // An existing object is deselected and made ineligible together, so later
                    // steps skip it.
                    sourceObject.ExistInTarget = true;
                    sourceObject.IsSelectedForMigration = false;
                    sourceObject.Eligibility = new ObjectMigrationEligibility(false, Resources.ObjectAlreadyExistsMessage);
                }
            }
        }
    }
}
