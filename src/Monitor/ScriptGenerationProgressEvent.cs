/*
 * Holds mutable script generation progress for observers. It tracks scripted, failed and adjusted
 * counts, error messages, an internal status and the time of the last report. The constructor
 * gives safe starting values, which the generating code then updates.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Monitor
{
    public class ScriptGenerationProgressEvent : IScriptGenerationProgressEvent
    {
        public ISchemaMigrationModel MigrationContext { get; private set; }

        public long ScriptedCount { get; set; }

        public long ScriptedFailureCount { get; set; }

        public long AdjustedCount { get; set; }

        public IList<string> Errors { get; set; }

        public ScriptGenerationInternalStatus Status { get; set; }

        public DateTimeOffset LastReportTimestamp { get; set; }

        public ScriptGenerationProgressEvent(ISchemaMigrationModel model)
        {
            this.MigrationContext = model;
            this.Errors = new List<string>();
            // A fresh event reads NotStarted until the producer sets another status.
            this.Status = ScriptGenerationInternalStatus.NotStarted;
            // Stamped in UTC at creation, so before any update it records when the event object
            // was built.
            this.LastReportTimestamp = DateTimeOffset.UtcNow;
        }
    }
}
