/*
 * Holds the state of one schema migration run: source and target database info, status, timing,
 * errors, validation results, a progress monitor and a progress subscriber. The constructor gives
 * every run a start time, NotStarted status, an empty error list and its own monitor. It also
 * supplies a default subscriber when none is passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Monitor;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;

namespace Microsoft.SqlServer.Migration.Schema.Models
{
    public class SchemaMigrationModel : ISchemaMigrationModel
    {
        public ISourceDatabaseInfo SourceDatabaseInfo { get; set; }
        public ITargetDatabaseInfo TargetDatabaseInfo { get; set; }
        public MigrationStatus Status { get; set; }
        public DateTimeOffset StartedOn { get; set; }
        public DateTimeOffset EndedOn { get; set; }
        /// <summary>
        /// Starts as an empty List&lt;string&gt;; the setter can replace it, including with null.
        /// </summary>
        public IEnumerable<string> Errors { get;  set; }

        public SchemaMigrationMonitor Monitor { get; private set; }

        public ISchemaMigrationProgressSubscriber Subscriber { get; set; }
        public ServerInfo SourceServerInfo { get; set; }
        public TargetServerInfo TargetServerInfo { get; set; }
        public ValidationResult DatabaseOptionsValidationResult { get; set; }

        public SchemaMigrationModel(ISchemaMigrationProgressSubscriber subscriber = null)
        {
            StartedOn = DateTimeOffset.Now;
            Status = MigrationStatus.NotStarted;
            Errors = new List<string>();
            Monitor = new SchemaMigrationMonitor();
            // Passing null, or nothing, selects a DefaultSchemaMigrationProgressSubscriber, so
            // progress can be reported right after construction without a null check.
            Subscriber = subscriber ?? new DefaultSchemaMigrationProgressSubscriber();
        }
    }
}
