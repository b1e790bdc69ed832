/*
 * Runs a DDL script against a target database batch by batch and reports each batch's outcome to
 * observers, telemetry and the caller. ExecuteAsync splits the script on GO separators and hands
 * the batches to SqlExecuteBatches. It builds one result per batch inside the success and failure
 * callbacks, which share the running counters and a single progress event. Monitoring follows a
 * fixed order: the subscriber is registered, the start event fires with the batch count, a
 * progress event fires after every batch, and the migration status is set before the complete
 * event fires.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.DeplolySchema;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Models;
using Microsoft.SqlServer.Migration.Schema.Utils;
using System;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System.Linq;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Monitor;
using Microsoft.SqlServer.Migration.Schema.Telemetry;
using MigrationSchemaResources = Microsoft.SqlServer.Migration.Schema.Resources;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Microsoft.SqlServer.Migration.Schema.Actions.DeploySchema
{
    /// <summary>
    /// Action to deploy database schema DDL scripts to a target database.
    /// </summary>
    public class DeployDatabaseSchemaObjectsAction : IDeployDatabaseSchemaObjectsAction
    {
        private const string BatchSeparator = "GO";
        private readonly ISchemaMigrationLogger _logger;
        /// <summary>
        /// Shared migration model that supplies the monitor and subscriber used for events and
        /// receives the DeploymentCompleted status at the end of ExecuteAsync.
        /// </summary>
        private readonly ISchemaMigrationModel _migrationContext;

        /// <summary>
        /// Construtor for DeployDatabaseSchemaObjectsAction action.
        /// </summary>
        /// <requires>
        /// model != null
        /// </requires>
        /// <param name="model">ISchemaMigrationModel model contains critical information for this action. Cannot be null.</param>
        public DeployDatabaseSchemaObjectsAction(ISchemaMigrationModel model, ISchemaMigrationLogger logger = null)
        {
            _migrationContext = model;
            // The logger may be null; every log call below uses the null-conditional operator, so
            // telemetry is skipped in that case.
            _logger = logger;
        }

        /// <summary>
        /// Invoke the deployment process. Returns all the batches with excution statuses.
        /// </summary>
        /// <requires>
        /// deploymentScript != null
        /// targetConnection != null
        /// </requires>
        /// <ensures>
        /// Returns all the batches with excution statuses.
        /// </ensures>
        /// <param name="deploymentScript">DDL script to deploy.</param>
        /// <param name="targetDatabaseName">Target database name to deploy.</param>
        /// <param name="targetConnection">Target connection information.</param>
        /// /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="timeout">Timeout value.</param>
        public async Task<IList<IScriptDeploymentResult>> ExecuteAsync(string deploymentScript, string targetDatabaseName, ISqlConnector targetConnection,
            CancellationToken cancellationToken, TimeSpan? timeout = null)
        {
            // Checked before argument validation, so a token that is already cancelled raises
            // OperationCanceledException even when the arguments are null.
            cancellationToken.ThrowIfCancellationRequested();

            if (deploymentScript == null)
            {
                throw new ArgumentNullException(nameof(deploymentScript));
            }

            if (targetConnection == null)
            {
                throw new ArgumentNullException(nameof(targetConnection));
            }

            if (string.IsNullOrEmpty(targetDatabaseName))
            {
                // An empty name is rejected like null, both as ArgumentNullException; the name is
                // only validated here, since the batches run on targetConnection.SqlConnection as
                // it is.
                throw new ArgumentNullException(nameof(targetDatabaseName));
            }

            try
            {
                var executeAction = new SqlExecuteBatches();
                IList<IScriptDeploymentResult> deploymentResults = new List<IScriptDeploymentResult>();
                var splittedBatches = SplitIntoBatches(deploymentScript);
                // Counted up front so the start event and every result carry the same total; a
                // script made only of separators and whitespace gives 0.
                var totalBatchCount = splittedBatches.Count();
                // CommandNumber is read before this counter is incremented, so results are
                // numbered from 0: the third of five batches gets CommandNumber 2 and leaves
                // DeployedCount at 3.
                var currentBatchNumber = 0;
                long succeededBatchNumber = 0;
                long failedBatchNumber = 0;

                // The model's Subscriber is cast to each of the three observer interfaces, so it
                // must implement all of them, or the cast throws InvalidCastException before any
                // batch runs.
                _migrationContext.Monitor.Subscribe((IObserver<IScriptDeploymentStartEvent>)_migrationContext.Subscriber);
                _migrationContext.Monitor.Subscribe((IObserver<IScriptDeploymentProgressEvent>)_migrationContext.Subscriber);
                _migrationContext.Monitor.Subscribe((IObserver<IScriptDeploymentCompleteEvent>)_migrationContext.Subscriber);

                ScriptDeploymentStartEvent startEvent = new ScriptDeploymentStartEvent(_migrationContext, totalBatchCount);
                // One progress event instance is reused for every batch, and its counters and
                // Errors list are changed in place, so observers see running totals rather than
                // per-batch values.
                ScriptDeploymentProgressEvent progressEvent = new ScriptDeploymentProgressEvent(_migrationContext);
                ScriptDeploymentCompleteEvent completeEvent = new ScriptDeploymentCompleteEvent(_migrationContext);

                _migrationContext.Monitor.ScriptDeploymentStartObservers.ForEach(o => o.OnNext(startEvent));
                // With no batches nothing is executed, but the start and complete events still
                // fire and report zero succeeded and zero failed.
                if (totalBatchCount > 0)
                {
                    // Batches run one after another on the connection. Only SqlExceptions reach
                    // the failure callback, so any other exception, including cancellation, leaves
                    // ExecuteAsync without the complete event or the status change.
                    await executeAction.ExecuteBatchesAsync(
                        splittedBatches,
                        targetConnection.SqlConnection,
                        commandText =>
                        {
                            ScriptDeploymentResult result = new ScriptDeploymentResult
                            {
                                CommandText = commandText,
                                CommandNumber = currentBatchNumber,
                                TotalCommandCount = totalBatchCount,
                                ExecutionSucceeded = true,
                                ResultMessage = MigrationSchemaResources.CommandExecutedSuccessfully
                            };
                            currentBatchNumber++;
                            succeededBatchNumber++;
                            progressEvent.DeployedCount = currentBatchNumber;
                            progressEvent.SucceededDeploymentCount = succeededBatchNumber;
                            _migrationContext.Monitor.ScriptDeploymentProgressObservers.ForEach(o => o.OnNext(progressEvent));
                            deploymentResults.Add(result);
                            _logger?.Log(new DeployingSchemaTelemetryEvent(result, TelemetryScope.Info));
                        },
                        (commandText, exc) =>
                        {
                            // Pulls a bracketed name from the failed batch so the error message
                            // points at the object involved.
                            string objectElement = GetObjectElement(commandText);
                            string errorMsg = string.Format(CultureInfo.InvariantCulture, "Deployed failure: {0} Object element: {1}.", exc.Message, objectElement);
                            ScriptDeploymentResult result = new ScriptDeploymentResult
                            {
                                CommandText = commandText,
                                CommandNumber = currentBatchNumber,
                                TotalCommandCount = totalBatchCount,
                                ExecutionSucceeded = false,
                                Exception = exc,
                                ResultMessage = errorMsg
                            };
                            currentBatchNumber++;
                            failedBatchNumber++;
                            progressEvent.DeployedCount = currentBatchNumber;
                            progressEvent.FailedDeploymentCount = failedBatchNumber;
                            // Errors grows by one entry per failed batch, so after two failures
                            // out of five the progress event holds both messages.
                            progressEvent.Errors.Add(errorMsg);
                            _migrationContext.Monitor.ScriptDeploymentProgressObservers.ForEach(o => o.OnNext(progressEvent));
                            deploymentResults.Add(result);
                            _logger?.Log(new DeployingSchemaTelemetryEvent(result, TelemetryScope.Error));
                        },
                        cancellationToken);
                }

                completeEvent.SucceededDeploymentCount = succeededBatchNumber;
                completeEvent.FailedDeploymentCount = failedBatchNumber;
                // Errors are rebuilt from the results in batch order rather than taken from the
                // progress event, which gives the complete event a list of its own.
                completeEvent.Errors = deploymentResults.Where(r => !r.ExecutionSucceeded).Select(r => r.ResultMessage).ToList();
                completeEvent.TotalBatch = totalBatchCount;


                // Status is set before the complete observers run, so they already see
                // DeploymentCompleted; this happens even when every batch failed.
                _migrationContext.Status = MigrationStatus.DeploymentCompleted;
                _migrationContext.Monitor.ScriptDeploymentCompleteObservers.ForEach(o => o.OnNext(completeEvent));

                return deploymentResults;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private IEnumerable<string> SplitIntoBatches(string sqlScript)
        {
            // Keeps each parsed batch's NormalizedContent, drops empty or whitespace-only batches
            // and trims the rest. For example, two statements with a blank batch between GO lines
            // yield two batches. The LINQ chain is deferred, so it is re-evaluated on each
            // enumeration.
            return BatchParser.Parse(sqlScript, new ParseOptions(BatchSeparator)).Select(
                    batch => batch.NormalizedContent)
                .Where(batch => !string.IsNullOrWhiteSpace(batch))
                .Select(s => s.Trim());
        }

        private string GetObjectElement(string commandText)
        {
            // The pattern is greedy and '.' does not cross line breaks, so it spans from the first
            // '[' to the last ']' on that line: 'ALTER TABLE [dbo].[T] ADD [c] int' gives
            // '[dbo].[T] ADD [c]'.
            Regex reg = new Regex("\\[.+\\]");
            MatchCollection matches = reg.Matches(commandText);
            if (matches.Count > 0)
            {
                return matches[0].Value;
            }
            // Without any bracketed name the whole batch text is used, so the error message then
            // repeats the full command.
            return commandText;
        }
    }
}
