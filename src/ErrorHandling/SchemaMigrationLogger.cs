/*
 * Writes error records and telemetry text through two trace sources, each into a daily file under
 * a Logs folder below the configured reports root. The constructor builds both sources only when
 * local logging or telemetry is enabled and leaves the fields null otherwise. Error overloads
 * write to the error file when EnableLocalLogging is set, and telemetry overloads write to the
 * event file when AllowTelemetry is set, so the Log methods rely on those flags matching what the
 * constructor saw.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Contracts.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Schema Migration logger
    /// </summary>
    public class SchemaMigrationLogger : ISchemaMigrationLogger
    {
        /// <summary>
        /// Constant to store log folder
        /// </summary>
        private const string _logFolder = "Logs";

        /// <summary>
        /// Constant to store event log file
        /// </summary>
        private const string _eventLogFile = "SchemaMigrationEvent-{0}.log";

        /// <summary>
        /// Constant to store error log file
        /// </summary>
        private const string _errorLogFile = "SchemaMigrationError-{0}.log";

        /// <summary>
        /// Receives telemetry through the event log file listener; null when both configuration
        /// flags were off at construction.
        /// </summary>
        private TraceSource _eventTraceSource;
        /// <summary>
        /// Receives formatted error records through the error log file listener; null under the
        /// same condition as the event source.
        /// </summary>
        private TraceSource _errorTraceSource;

        /// <summary>
        /// Constructor of schema migration logger
        /// </summary>
        public SchemaMigrationLogger()
        {
            // Don't generate log if neither LocalLogging nor AllowTelemetry is enabled
            if (!SchemaMigrationConfiguration.EnableLocalLogging && !SchemaMigrationConfiguration.AllowTelemetry)
            {
                // Returning here skips folder and file creation, so no log files appear when both
                // flags are off.
                return;
            }

            // Folder path is the configured root plus "Logs", created on demand below.
            string logFolderPath = Path.Combine(SchemaMigrationConfiguration.ReportsAndLogsRootFolderPath, _logFolder);
            // Create Log folder if it doesn't exist
            if (!Directory.Exists(logFolderPath))
            {
                // A failure to create the folder is rethrown, so the logger cannot be constructed
                // without it.
                try
                {
                    Directory.CreateDirectory(logFolderPath);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            // Names carry an eight-digit UTC year-month-day stamp, so loggers created on the same
            // UTC day use the same file names.
            string eventlogFilePathName = Path.Combine(logFolderPath, string.Format(_eventLogFile, DateTime.UtcNow.ToString("yyyyMMdd")));
            string errorlogFilePathName = Path.Combine(logFolderPath, string.Format(_errorLogFile, DateTime.UtcNow.ToString("yyyyMMdd")));

            // A "Verbose" source switch lets events of every level through to the listeners.
            this._eventTraceSource = new TraceSource("EventTraceSource")
            {
                Switch = new SourceSwitch("SourceSwitch", "Verbose")
            };

            this._errorTraceSource = new TraceSource("ErrorTraceSource")
            {
                Switch = new SourceSwitch("SourceSwitch", "Verbose")
            };

            // AutoFlush is a process-wide setting that makes each traced event flush its listeners
            // immediately, so lines reach disk without an explicit flush.
            Trace.AutoFlush = true;

            // Each listener writes to its own file, and IndentSize of 8 sets the indentation used
            // for indented output.
            var eventFileTextWriterTraceListener = new TextWriterTraceListener(eventlogFilePathName)
            {
                IndentSize = 8
            };

            var errorFileTextWriterTraceListener = new TextWriterTraceListener(errorlogFilePathName)
            {
                IndentSize = 8
            };

            // Each source gets only its own file listener, in addition to whatever listeners the
            // source starts with.
            this._eventTraceSource.Listeners.Add(eventFileTextWriterTraceListener);
            this._errorTraceSource.Listeners.Add(errorFileTextWriterTraceListener);
        }

        /// <inheritdoc/>
        public void Log(IErrorModel error, ErrorLevel level, TelemetryScope scope)
        {
            // A null error model is rejected before the logging flag is checked, so it throws even
            // when local logging is off.
            if (error == null)
            {
                throw new ArgumentNullException("Error model is null.");
            }
            //Write error log
            if (SchemaMigrationConfiguration.EnableLocalLogging)
            {
                // The level and scope arguments do not affect the output; every record is traced
                // as Error with ErrorID, Message, Guidance and RawException filling the resource
                // format's placeholders in that order.
                _errorTraceSource.TraceEvent(TraceEventType.Error, 0,
                    string.Format(
                        Resources.ErrorLogMessage,
                        error.ErrorID,
                        error.Message,
                        error.Guidance,
                        error.RawException));
            }
        }

        /// <inheritdoc/>
        public void Log(List<IErrorModel> errors, ErrorLevel level, TelemetryScope scope)
        {
            // A null list throws regardless of configuration, while an empty list simply writes
            // nothing.
            if (errors == null)
            {
                throw new ArgumentNullException("Error list is null.");
            }

            //Write error log
            if (SchemaMigrationConfiguration.EnableLocalLogging)
            {
                // Each item goes through the single-error overload, so a null item inside the list
                // throws ArgumentNullException there.
                foreach (IErrorModel error in errors)
                {
                    Log(error, level, scope);
                }
            }
        }

        /// <inheritdoc/>
        public void Log(TelemetryScope scope, params string[] telemetries)
        {
            // Write telemetry log
            // Don't send telemetry data if AllowTelemetry is false
            if (SchemaMigrationConfiguration.AllowTelemetry)
            {
                // Every string is a separate event in the event file; calling with no strings
                // writes nothing.
                foreach (var telemetry in telemetries)
                {
                    // Only the Error scope maps to an Error event; Info and every other scope are
                    // traced as Information.
                    if (scope == TelemetryScope.Info)
                    {
                        _eventTraceSource.TraceEvent(TraceEventType.Information, 0, telemetry);
                    }
                    else if (scope == TelemetryScope.Error)
                    {
                        _eventTraceSource.TraceEvent(TraceEventType.Error, 0, telemetry);
                    }
                    else
                    {
                        _eventTraceSource.TraceEvent(TraceEventType.Information, 0, telemetry);
                    }
                }
            }
        }

        /// <inheritdoc/>
        public void Log(ITelemetryEvent evnt)
        {
            // Forwards the friendly message as one telemetry string under the event's scope, so it
            // is gated by AllowTelemetry rather than EnableLocalLogging.
            Log(evnt.Scope, evnt.FriendlyMessage);
        }
    }
}
