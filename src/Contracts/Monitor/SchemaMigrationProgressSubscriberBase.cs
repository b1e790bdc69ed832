/*
 * Gathers migration progress from pipeline events into one Progress object. Object collection,
 * script generation and script deployment each have start and complete handlers, and the last two
 * also have incremental progress handlers. The handlers overwrite the current phase's fields, and
 * most also copy the overall status from the event's migration context. Generation start takes its
 * total from the objects stored at collection complete, so that event must come first. Each
 * handler ends by calling the virtual CalculateProgress hook, which derived subscribers can
 * override to react to the updated state.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    public abstract class SchemaMigrationProgressSubscriberBase :
        ISchemaMigrationProgressSubscriber,
        IObserver<ISchemaObjectsCollectionStartEvent>,
        IObserver<ISchemaObjectsCollectionCompleteEvent>,
        IObserver<IScriptGenerationStartEvent>,
        IObserver<IScriptGenerationProgressEvent>,
        IObserver<IScriptGenerationCompleteEvent>,
        IObserver<IScriptDeploymentStartEvent>,
        IObserver<IScriptDeploymentProgressEvent>,
        IObserver<IScriptDeploymentCompleteEvent>
    {
        /// <summary>
        /// A single instance is created by the constructor and changed in place by every handler,
        /// so consumers always read the same object.
        /// </summary>
        public Progress Progress { get; private set; }

        public SchemaMigrationProgressSubscriberBase()
        {
            Progress = new Progress();
        }

        public void OnCompleted()
        {
            throw new NotImplementedException();
        }

        public void OnError(Exception error)
        {
            throw new NotImplementedException();
        }

        public void OnNext(ISchemaObjectsCollectionStartEvent evt)
        {
            this.Progress.Status = evt.MigrationContext.Status;
            Progress.ObjectsCollectionProgress.StartedOn = DateTimeOffset.Now;
            this.CalculateProgress();
        }

        public void OnNext(ISchemaObjectsCollectionCompleteEvent evt)
        {
            this.Progress.Status = evt.MigrationContext.Status;
            // Stores the source database's object list; the generation start handler later counts
            // the selected entries in it.
            Progress.ObjectsCollectionProgress.CollectedObjects = evt.MigrationContext.SourceDatabaseInfo.SchemaObjects;
            Progress.ObjectsCollectionProgress.EndedOn = DateTimeOffset.Now;
            this.CalculateProgress();
        }

        public void OnNext(IScriptGenerationStartEvent evt)
        {
            this.Progress.Status = evt.MigrationContext.Status;
            this.Progress.ScriptGenerationProgress.StartedOn = DateTimeOffset.Now;
            this.Progress.ScriptGenerationProgress.Status = evt.Status;
            // Only objects selected for migration count.
            this.Progress.ScriptGenerationProgress.TotalCount = this.Progress.ObjectsCollectionProgress.CollectedObjects.Where(o => o.IsSelectedForMigration).Count();
            this.CalculateProgress();
        }

        public void OnNext(IScriptGenerationProgressEvent evt)
        {
            this.Progress.ScriptGenerationProgress.EndedOn = DateTimeOffset.Now;
            // Counts are replaced, not added to, so each progress event must carry running totals.
            this.Progress.ScriptGenerationProgress.ScriptedCount = evt.ScriptedCount;
            this.Progress.ScriptGenerationProgress.ScriptedFailureCount = evt.ScriptedFailureCount;
            this.Progress.ScriptGenerationProgress.Status = evt.Status;
            // Only the first reported error is kept; any later errors in the event are dropped.
            this.Progress.ScriptGenerationProgress.Errors = evt.Errors.Take(1).ToList();

            // AdjustedCount corrects the total fixed at generation start without changing the
            // stored TotalCount. For example, TotalCount 200 and AdjustedCount -40 give 160, and
            // 80 scripted then yields 50 percent.
            var totalCount = this.Progress.ScriptGenerationProgress.TotalCount + evt.AdjustedCount;
            var scriptedCount = this.Progress.ScriptGenerationProgress.ScriptedCount;
            
            // Cap at slightly 99.9 not to give impression to user that it has complete work when it has actually not.
            // Such delusions happen when we put intervals between calling OnNext() for progress. This ends with miss of important event but still show that we are complete.
            this.Progress.ScriptGenerationProgress.ProgressInPercentage = totalCount == 0 ? 99.9 : Math.Max(0f, Math.Min(99.9, scriptedCount * 1.0 / totalCount * 100));
            this.CalculateProgress();
        }

        public void OnNext(IScriptGenerationCompleteEvent evt)
        {
            this.Progress.Status = evt.MigrationContext.Status;
            this.Progress.ScriptGenerationProgress.EndedOn = DateTimeOffset.Now;
            // Only the complete event reports 100, because the progress events cap at 99.9.
            this.Progress.ScriptGenerationProgress.ProgressInPercentage = 100;
            this.Progress.ScriptGenerationProgress.Status = evt.Status;
            this.CalculateProgress();
        }

        public void OnNext(IScriptDeploymentStartEvent evt)
        {
            this.Progress.Status = evt.MigrationContext.Status;
            Progress.ScriptDeploymentProgress.StartedOn = DateTimeOffset.Now;
            // The TotalBatch set here is the denominator for later deployment progress events.
            Progress.ScriptDeploymentProgress.TotalBatch = evt.TotalBatch;
            this.CalculateProgress();
        }

        public void OnNext(IScriptDeploymentCompleteEvent evt)
        {
            this.Progress.Status = evt.MigrationContext.Status;
            Progress.ScriptDeploymentProgress.SucceededDeploymentCount = evt.SucceededDeploymentCount;
            Progress.ScriptDeploymentProgress.FailedDeploymentCount = evt.FailedDeploymentCount;
            Progress.ScriptDeploymentProgress.Errors = evt.Errors.Take(1).ToList();
            // TotalBatch is overwritten from the completion event, so the final figure may differ
            // from the one announced at start.
            Progress.ScriptDeploymentProgress.TotalBatch = evt.TotalBatch;
            Progress.ScriptDeploymentProgress.EndedOn = DateTimeOffset.Now;
            Progress.ScriptDeploymentProgress.ProgressInPercentage = 100;
            CalculateProgress();
        }

        public void OnNext(IScriptDeploymentProgressEvent evt)
        {
            this.Progress.ScriptDeploymentProgress.EndedOn = DateTimeOffset.Now;
            // The event's DeployedCount is stored as DeployedBatch and then divided by the
            // TotalBatch recorded at deployment start.
            this.Progress.ScriptDeploymentProgress.DeployedBatch = evt.DeployedCount;
            this.Progress.ScriptDeploymentProgress.SucceededDeploymentCount = evt.SucceededDeploymentCount;
            this.Progress.ScriptDeploymentProgress.FailedDeploymentCount = evt.FailedDeploymentCount;
            this.Progress.ScriptDeploymentProgress.Errors = evt.Errors.Take(1).ToList();
            var totalBatch = this.Progress.ScriptDeploymentProgress.TotalBatch;
            var deployedBatch = this.Progress.ScriptDeploymentProgress.DeployedBatch;

            // Cap at slightly 99.9 not to give impression to user that it has complete work when it has actually not.
            // Such delusions happen when we put intervals between calling OnNext() for progress. This ends with miss of important event but still show that we are complete.
            this.Progress.ScriptDeploymentProgress.ProgressInPercentage = totalBatch == 0 ? 99.9 : Math.Max(0f, Math.Min(99.9, deployedBatch * 1.0 / totalBatch * 100));
            this.CalculateProgress();
        }

        /// <summary>
        /// Hook called after every handler. The base returns the shared Progress unchanged, and the
        /// handlers discard the result.
        /// </summary>
        public virtual Progress CalculateProgress()
        {
            return Progress;
        }
    }

    public class SchemaObjectsCollectionProgress
    {
        public DateTimeOffset StartedOn { get; set; }

        public DateTimeOffset EndedOn { get; set; }

        /// <summary>
        /// Starts as an empty list, so generation start counts zero selected objects if collection
        /// complete never arrived.
        /// </summary>
        public IEnumerable<ISchemaMigrationObjectInfo> CollectedObjects { get; set; }

        public SchemaObjectsCollectionProgress()
        {
            CollectedObjects = new List<ISchemaMigrationObjectInfo>();
        }
    }

    public class ScriptGenerationProgress
    {
        public DateTimeOffset StartedOn { get; set; }

        public DateTimeOffset EndedOn { get; set; }
        
        public long ScriptedCount { get; set; }

        public long ScriptedFailureCount { get; set; }

        public long TotalCount { get; set; }

        public IList<string> Errors { get; set; }

        public double ProgressInPercentage { get; set; }

        public ScriptGenerationInternalStatus Status { get; set; }

        /// <summary>
        /// Both timestamps start at construction time and are overwritten as events arrive, and
        /// Errors starts empty rather than null.
        /// </summary>
        public ScriptGenerationProgress()
        {
            ScriptedCount = 0;
            ScriptedFailureCount = 0;
            ProgressInPercentage = 0;
            StartedOn = DateTimeOffset.Now;
            EndedOn = DateTimeOffset.Now;
            Errors = new List<string>();
            Status = ScriptGenerationInternalStatus.NotStarted;
        }
    }

    public class ScriptDeploymentProgress
    {
        public DateTimeOffset StartedOn { get; set; }

        public DateTimeOffset EndedOn { get; set; }
        
        public long SucceededDeploymentCount { get; set; }

        public long FailedDeploymentCount { get; set; }

        public long DeployedBatch { get; set; }

        public long TotalBatch { get; set; }
        
        public double ProgressInPercentage { get; set; }

        public IList<string> Errors { get; set; }

        /// <summary>
        /// Unlike the other counts, TotalBatch is not set here and stays 0 until the deployment
        /// start event sets it.
        /// </summary>
        public ScriptDeploymentProgress()
        {
            SucceededDeploymentCount = 0;
            FailedDeploymentCount = 0;
            DeployedBatch = 0;
            ProgressInPercentage = 0;
            Errors = new List<string>();
            StartedOn = DateTimeOffset.Now;
            EndedOn = DateTimeOffset.Now;
        }
    }
}
