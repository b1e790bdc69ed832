/*
 * Event data for progress while the script is generated: the migration model, the counts of
 * scripted and failed objects, AdjustedCount, the error messages, the current
 * ScriptGenerationInternalStatus step, and when progress was last reported.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;
using System;
using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// Event in script creation progress
    /// </summary>
    public interface IScriptGenerationProgressEvent
    {
        ISchemaMigrationModel MigrationContext { get; }
        long ScriptedCount { get; set; }
        long ScriptedFailureCount { get; set; }
        long AdjustedCount { get; set; }
        IList<string> Errors { get; set; }
        ScriptGenerationInternalStatus Status { get; set; }
        DateTimeOffset LastReportTimestamp { get; set; }
    }
}
