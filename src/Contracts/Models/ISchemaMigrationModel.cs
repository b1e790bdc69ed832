using System;
using System.Collections.Generic;

using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Monitor;
using Microsoft.SqlServer.Migration.Schema.SchemaInfo;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// State of one migration run: source and target info, the current status and its time span.
    /// Monitor has no setter. StartedOn and EndedOn are structs, so an unset time is
    /// default(DateTimeOffset), not null.
    /// </summary>
    public interface ISchemaMigrationModel
    {
        /// <summary>
        /// source database information
        /// </summary>
        ISourceDatabaseInfo SourceDatabaseInfo { get; set; }

        /// <summary>
        /// target database information
        /// </summary>
        ITargetDatabaseInfo TargetDatabaseInfo { get; set; }

        /// <summary>
        /// migration status
        /// </summary>
        MigrationStatus Status { get; set; }

        /// <summary>
        /// time of the migration started
        /// </summary>
        DateTimeOffset StartedOn { get; set; }

        /// <summary>
        /// time of the migration ended
        /// </summary>
        DateTimeOffset EndedOn { get; set; }

        /// <summary>
        /// errors during the migration
        /// </summary>
        IEnumerable<string> Errors { get; set; }

        /// <summary>
        /// monitor for the current migration
        /// </summary>
        SchemaMigrationMonitor Monitor { get; }

        /// <summary>
        /// subscriber for progress monitor
        /// </summary>
        ISchemaMigrationProgressSubscriber Subscriber { get; set; }

        /// <summary>
        /// source server information
        /// </summary>
        ServerInfo SourceServerInfo { get; set; }

        /// <summary>
        /// target server information, with the result of validating its server objects
        /// </summary>
        TargetServerInfo TargetServerInfo { get; set; }

        /// <summary>
        /// result of comparing the source and target database options
        /// </summary>
        ValidationResult DatabaseOptionsValidationResult { get; set; }
    }

}
