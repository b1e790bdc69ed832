/*
 * Builds one T-SQL migration script for the selected database objects by driving an SMO scripter,
 * and separately scripts the indexes of selected views. ScriptObjects maps every given object by
 * URN, initializes the scripter with prefetching, orders the URNs (schemas and full-text catalogs
 * first, then dependency-sorted objects, then objects that cannot have dependencies) and scripts
 * each one, writing GO after every batch. Constraint-related statements are held back in a shared
 * field and written after all objects, and a header carrying the count of objects with errors is
 * prepended last. ScriptObjects resets the per-call fields (URN map, held-back statements, error
 * count), and ScriptingDatabaseObjects relies on them. Progress is pushed to the monitor's
 * observers at each phase.
 */
namespace Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Reactive;
    using System.Text;
    using System.Text.RegularExpressions;
    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Sdk.Sfc;
    using Microsoft.SqlServer.Management.Smo;
    using Microsoft.SqlServer.Migration.Schema.Contracts;
    using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
    using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
    using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
    using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
    using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
    using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
    using Microsoft.SqlServer.Migration.Schema.Models;
    using Microsoft.SqlServer.Migration.Schema.Telemetry;

    public class SchemaMigrationScriptBuilder : ISchemaMigrationScriptBuilder
    {
        private const string BatchTerminator = "GO";

        private readonly ISmoObjectCreator _smoObjectCreator;
        private readonly ISchemaMigrationScriptFormatter _scriptFormatter;
        private readonly ISmoScripter _smoScripter;
        /// <summary>
        /// Filled by ScriptObjects from all given objects, not just the selected ones, and read by
        /// FromUrn; it must be set before ScriptingDatabaseObjects runs.
        /// </summary>
        private IDictionary<Urn, ISchemaMigrationObjectInfo> _urnsToSchemaObjects;
        /// <summary>
        /// Number of objects, not error events, whose scripting raised at least one scripting
        /// error; it feeds both the script header and the progress failure count.
        /// </summary>
        private int _numObjectsWithErrors;
        /// <summary>
        /// Statements that SanitizeBatches pulls out of each object's batches; they are written
        /// after every object's own batches.
        /// </summary>
        private StringCollection _constraintStatements;
        private readonly ISchemaMigrationModel _migrationContext;
        private readonly ISchemaMigrationLogger _logger;
        private readonly IPreprocessUsersAction _preprocessUsersAction;

        public SchemaMigrationScriptBuilder(ISchemaMigrationModel model, ISchemaMigrationLogger logger)
        {
            this._smoObjectCreator = new SmoObjectCreator();
            this._preprocessUsersAction = new PreprocessUsersAction();
            this._scriptFormatter = new SchemaMigrationScriptFormatter();
            this._smoScripter = new SmoScripter(model, logger);
            this._migrationContext = model;
            // A default logger replaces a null one so the Log calls below need no null checks.
            this._logger = logger ?? new SchemaMigrationLogger();
            this._numObjectsWithErrors = 0;
        }

        public string ScriptObjects(ISqlConnector connection, IEnumerable<ISchemaMigrationObjectInfo> schemaObjects, string databaseName, IScriptGenerationProgressEvent progressEvent)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connectionInfo");
            }

            if (schemaObjects == null)
            {
                throw new ArgumentNullException("schemaObjects");
            }

            if (progressEvent == null)
            {
                throw new ArgumentNullException("progressEvent");
            }

            // Where is lazy, so this filter is re-evaluated each time the sequence is enumerated;
            // the empty check returns before the scripter is initialized or any progress is
            // reported.
            IEnumerable<ISchemaMigrationObjectInfo> selectedSchemaObjects = schemaObjects.Where(obj => obj.IsSelectedForMigration);
            if (!selectedSchemaObjects.Any())
            {
                return string.Empty;
            }

            // Unselected objects are mapped too, so a URN that belongs to an unselected object
            // resolves to its info and is then skipped by ScriptSingleObject rather than being
            // rebuilt as a selected object by FromUrn. Two objects with equal URNs make
            // ToDictionary throw.
            this._urnsToSchemaObjects = schemaObjects.ToDictionary(obj => new Urn(obj.UrnString), obj => obj);
            StringBuilder scriptBuilder = new StringBuilder();
            this._constraintStatements = new StringCollection();
            // The state is reset here so that a second call on the same instance does not carry
            // over constraint statements or error counts.
            this._numObjectsWithErrors = 0;

            this.InitializeSmoScripter(connection, databaseName, progressEvent, prefetchObjects: true);

            // Ordering runs after initialization because CanHaveDependencies reads the scripter's
            // server version and the sort uses the scripter.
            IList<Urn> sortedUrns = this.GetDependencyToSortedUrns(selectedSchemaObjects, progressEvent);
            this.ScriptingDatabaseObjects(sortedUrns, scriptBuilder, progressEvent);

            return scriptBuilder.ToString();
        }

        public void ScriptingDatabaseObjects(IList<Urn> sortedUrns, StringBuilder scriptBuilder, IScriptGenerationProgressEvent progressEvent)
        {
            ITelemetryEvent scriptingStartTelemetry = new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Scripting single object started *****/");
            this._logger.Log(scriptingStartTelemetry);

            progressEvent.Status = ScriptGenerationInternalStatus.ScriptObjects;
            progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
            this._migrationContext
                .Monitor
                .ScriptGenerationProgressObservers
                .ForEach(o => o.OnNext(progressEvent));

            // Each URN goes through ScriptSingleObject, which itself skips unknown or unselected
            // objects.
            foreach (Urn sortedUrn in sortedUrns)
            {
                this.ScriptSingleObject(scriptBuilder, sortedUrn, progressEvent);
            }

            // Held-back constraint statements are written after the batches of every object.
            this.WriteBatchScripts(scriptBuilder, this._constraintStatements);
            // The header is inserted at position 0 only now, because the count of objects with
            // errors is known only after every object has been scripted.
            scriptBuilder.Insert(0, this._scriptFormatter.FormatScriptHeader(this._numObjectsWithErrors) + Environment.NewLine);

            ITelemetryEvent scriptingFinishTelemetry = new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Scripting single object finished *****/");
            this._logger.Log(scriptingFinishTelemetry);
        }

        public string ScriptViewIndexes(ISqlConnector connection, IEnumerable<ISchemaMigrationObjectInfo> schemaObjects, string databaseName, IScriptGenerationProgressEvent progressEvent)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connectionInfo");
            }

            if (schemaObjects == null)
            {
                throw new ArgumentNullException("schemaObjects");
            }

            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentNullException("databaseName");
            }

            if (progressEvent == null)
            {
                throw new ArgumentNullException("progressEvent");
            }

            // Only selected views are considered here; whether a view actually has indexes is
            // checked per view below.
            IEnumerable<ISchemaMigrationObjectInfo> viewObjects =
                schemaObjects.Where(obj => obj.IsSelectedForMigration && obj.ObjectType == DatabaseObjectType.View);
            if (!viewObjects.Any())
            {
                return string.Empty;
            }

            // No prefetch is done for this pass. The fresh options from GetScriptingOptions have
            // indexes on, and DriAll is then turned off so that only the index definitions are
            // scripted.
            this.InitializeSmoScripter(connection, databaseName, progressEvent, prefetchObjects: false);
            this._smoScripter.Options.DriAll = false;

            ITelemetryEvent scriptingIndexesStartTelemetry = new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Scripting indexes started *****/");
            this._logger.Log(scriptingIndexesStartTelemetry);

            progressEvent.Status = ScriptGenerationInternalStatus.ScriptViewIndexes;
            progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
            this._migrationContext
                .Monitor
                .ScriptGenerationProgressObservers
                .ForEach(o => o.OnNext(progressEvent));

            StringBuilder scriptBuilder = new StringBuilder();
            foreach (ISchemaMigrationObjectInfo viewObject in viewObjects)
            {
                try
                {
                    View view = this._smoScripter.Server.GetSmoObject(viewObject.UrnString) as View;
                    // Views without indexes are skipped silently: they add no text and do not
                    // change any progress count.
                    if (!view.HasIndex)
                    {
                        continue;
                    }

                    ITelemetryEvent scriptingObjectIndexesTelemetry = new ScriptingObjectsTelemetryEvent(viewObject.DatabaseObjectFullName, TelemetryScope.Info, null);
                    this._logger.Log(scriptingObjectIndexesTelemetry);

                    // All indexes of the view are scripted in one call, which returns one
                    // collection of script strings.
                    StringCollection indexScripts = this._smoScripter.ScriptSqlSmoObjects(view.Indexes.Cast<Microsoft.SqlServer.Management.Smo.Index>().ToArray());
                    foreach (string script in indexScripts)
                    {
                        scriptBuilder.AppendLine(script);
                        scriptBuilder.AppendLine(BatchTerminator);
                    }

                    // The counts grow by the number of script strings, not by one per view. For
                    // example, a view whose two indexes yield two strings adds 2 to both
                    // ScriptedCount and AdjustedCount.
                    progressEvent.ScriptedCount += indexScripts.Count;
                    progressEvent.AdjustedCount += indexScripts.Count;
                    progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                    this._migrationContext
                        .Monitor
                        .ScriptGenerationProgressObservers
                        .ForEach(o => o.OnNext(progressEvent));
                }
                catch (Exception exception)
                {
                    // A failure on one view is logged, counted, reported to observers and also
                    // written into the script text itself, and the loop then moves on to the next
                    // view.
                    string err = this._scriptFormatter.FormatScriptingError(exception) + Environment.NewLine;
                    ScriptingObjectsTelemetryEvent errorEvent = new ScriptingObjectsTelemetryEvent(viewObject.DatabaseObjectFullName, TelemetryScope.Error, err);
                    this._logger.Log(errorEvent);
                    progressEvent.ScriptedFailureCount++;
                    progressEvent.Errors.Add(err);
                    progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                    this._migrationContext
                        .Monitor
                        .ScriptGenerationProgressObservers
                        .ForEach(o => o.OnNext(progressEvent));

                    scriptBuilder.AppendLine(err);
                    continue;
                }
            }

            // The header is added only when something was written, including error text; if every
            // selected view lacks indexes, an empty string is returned.
            if (scriptBuilder.Length > 0)
            {
                scriptBuilder.Insert(0, this._scriptFormatter.FormatViewIndexesHeader() + Environment.NewLine);
            }

            ITelemetryEvent scriptingIndexesFinishTelemetry = new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Scripting indexes finished *****/");
            this._logger.Log(scriptingIndexesFinishTelemetry);

            return scriptBuilder.ToString();
        }

        /// <summary>
        /// A new options object is built on every call, so changes made later to the scripter's
        /// options (DriAll off, index flags toggled for views) do not carry into the next
        /// initialization. The options continue on errors, add IF NOT EXISTS guards, omit file
        /// groups and target a standalone Enterprise engine at version 140.
        /// </summary>
        private ScriptingOptions GetScriptingOptions()
        {
            ScriptingOptions options = new ScriptingOptions()
            {
                ContinueScriptingOnError = true,
                IncludeHeaders = false,
                ScriptBatchTerminator = true,
                IncludeIfNotExists = true,
                TargetDatabaseEngineEdition = DatabaseEngineEdition.Enterprise,
                TargetDatabaseEngineType = DatabaseEngineType.Standalone,
                TargetServerVersion = SqlServerVersion.Version140,
                ClusteredIndexes = true,
                Default = true,
                FullTextIndexes = true,
                NonClusteredIndexes = true,
                Indexes = true,
                SchemaQualify = true,
                Statistics = true,
                Triggers = true,
                DriAll = true,
                NoFileGroup = true,
                DriIncludeSystemNames = true,
                ExtendedProperties = true
            };

            return options;
        }

        /// <summary>
        /// The scripter's options and server are replaced on every call, so ScriptObjects and
        /// ScriptViewIndexes each start from the same baseline options.
        /// </summary>
        private void InitializeSmoScripter(ISqlConnector connection, string databaseName, IScriptGenerationProgressEvent progressEvent, bool prefetchObjects)
        {
            this._smoScripter.Options = this.GetScriptingOptions();
            this._smoScripter.Server = this._smoObjectCreator.GetSmoServerObject(connection);

            if (this._smoScripter.Server != null)
            {
                // The explicit prefetch runs only when it is requested and a server object was
                // obtained.
                if (prefetchObjects)
                {
                    this._smoScripter.PrefetchObjectsImp(databaseName, progressEvent);
                }

                // The scripter's own prefetch flag is cleared whether or not the explicit prefetch
                // above ran.
                this._smoScripter.PrefetchObjects = false;
            }
        }

        private IList<Urn> GetDependencyToSortedUrns(IEnumerable<ISchemaMigrationObjectInfo> schemaObjects, IScriptGenerationProgressEvent progressEvent)
        {
            ITelemetryEvent getDependencyStartTelemetry = new GetDependencyTelemetryEvent(TelemetryScope.Info, "/***** Get dependency started *****/");
            this._logger.Log(getDependencyStartTelemetry);

            progressEvent.Status = ScriptGenerationInternalStatus.GetDependency;
            progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
            this._migrationContext
                .Monitor
                .ScriptGenerationProgressObservers
                .ForEach(o => o.OnNext(progressEvent));

            List<Urn> scriptOrderUrns = new List<Urn>();
            // User objects are filtered before ordering, so users without an eligible SQL login
            // never reach the dependency sort or the script.
            schemaObjects = this.PreprocessUsers(schemaObjects);

            // Always script out the schemas and fulltext catalogs first, then script the rest
            Func<ISchemaMigrationObjectInfo, bool> shouldPutObjectFirst =
                (ISchemaMigrationObjectInfo obj) => obj.ObjectType == DatabaseObjectType.Schema ||
                                                    obj.ObjectType == DatabaseObjectType.FullTextCatalog;

            // Both filters are lazy views over the list that PreprocessUsers returns, and each is
            // enumerated more than once below.
            IEnumerable<ISchemaMigrationObjectInfo> prioritySchemaObjects = schemaObjects.Where(obj => shouldPutObjectFirst(obj));
            IEnumerable<ISchemaMigrationObjectInfo> nonPrioritySchemaObjects = schemaObjects.Where(obj => !shouldPutObjectFirst(obj));

            // Schemas and full-text catalogs keep their input order and are not dependency-sorted.
            scriptOrderUrns.AddRange(prioritySchemaObjects.Select(obj => new Urn(obj.UrnString)));

            // Get the list of URNs that need to be sorted by dependency
            List<Urn> nonPriorityObjectsUrns = nonPrioritySchemaObjects
                                                .Where(obj => this.CanHaveDependencies(obj.ObjectType))
                                                .Select(obj => new Urn(obj.UrnString))
                                                .ToList();

            // Observers are notified at most once per 30 seconds while dependencies are being
            // discovered. For example, with the last report at 0 s and discovery events at 10 s
            // and 31 s, only the event at 31 s triggers a report, and it resets the timestamp.
            ProgressReportEventHandler depencyProgressEventHandler = (object sender, ProgressReportEventArgs evtArgs) =>
            {
                if (DateTimeOffset.UtcNow.Subtract(progressEvent.LastReportTimestamp).TotalSeconds > 30)
                {
                    progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                    this._migrationContext
                        .Monitor
                        .ScriptGenerationProgressObservers
                        .ForEach(o => o.OnNext(progressEvent));
                }
            };

            // The handler is detached after sorting, also when GetUrnsSortedByDependency throws.
            this._smoScripter.DiscoveryProgress += depencyProgressEventHandler;
            try
            {
                // ToList materializes the sorted result inside the try block, before the handler
                // is detached.
                scriptOrderUrns.AddRange(this._smoScripter.GetUrnsSortedByDependency(nonPriorityObjectsUrns).ToList());
            }
            finally
            {
                this._smoScripter.DiscoveryProgress -= depencyProgressEventHandler;
            }

            // Objects whose type cannot have dependencies go last, in their input order.
            scriptOrderUrns.AddRange(nonPrioritySchemaObjects
                    .Where(obj => !this.CanHaveDependencies(obj.ObjectType))
                    .Select(obj => new Urn(obj.UrnString)));

            ITelemetryEvent getDependencyFinishTelemetry = new GetDependencyTelemetryEvent(TelemetryScope.Info, "/***** Get dependency finished *****/");
            this._logger.Log(getDependencyFinishTelemetry);

            return scriptOrderUrns;
        }

        /// <summary>
        /// Keeps a user only if it is eligible for migration, has a login name and uses a SQL
        /// login; every object that is not a user passes through. For example, a user mapped to a
        /// Windows login is dropped. As a side effect, the model's source database info receives
        /// both the kept users and the filtered object list.
        /// </summary>
        private IList<ISchemaMigrationObjectInfo> PreprocessUsers(IEnumerable<ISchemaMigrationObjectInfo> schemaObjects)
        {
            IList<IUserMigrationInfo> sourceUsersAndLogins = this._preprocessUsersAction.Execute(
                this._migrationContext.SourceDatabaseInfo.SqlConnector,
                this._migrationContext.TargetDatabaseInfo.SqlConnector,
                this._migrationContext.TargetDatabaseInfo.ExternalDomainName,
                schemaObjects.ToList());

            // The action returns the users and logins found for the source and target connections
            // and the target's external domain name; only that returned list decides which user
            // objects stay.
            List<IUserMigrationInfo> usersToMigrate = sourceUsersAndLogins.Where(user => user.Eligibility.IsEligibleForMigration && !string.IsNullOrEmpty(user.LoginName) && user.LoginType == LoginType.SqlLogin).ToList();
            List<string> userUrnString = usersToMigrate.Select(u => u.UrnString).ToList();
            // Contains scans the URN list once per user object, so this filter costs about the
            // number of users times the number of objects.
            schemaObjects = schemaObjects.Where(o => o.ObjectType != DatabaseObjectType.User || userUrnString.Contains(o.UrnString));
            this._migrationContext.SourceDatabaseInfo.UsersWithLoginsToMigrate = usersToMigrate;
            this._migrationContext.SourceDatabaseInfo.SchemaObjects = schemaObjects.ToList();

            return schemaObjects.ToList();
        }

        /// <summary>
        /// Returns whether the object generally can have dependendencies by determining its object type.
        /// </summary>
        private bool CanHaveDependencies(DatabaseObjectType objectType)
        {
            // Only the types listed here, plus database DDL triggers under the version check, go
            // through dependency sorting; every other type, Unknown included, is appended after
            // the sorted objects.
            switch (objectType)
            {
                case DatabaseObjectType.Default:
                case DatabaseObjectType.PlanGuide:
                case DatabaseObjectType.Rule:
                case DatabaseObjectType.SqlAssembly:
                case DatabaseObjectType.StoredProcedure:
                case DatabaseObjectType.Synonym:
                case DatabaseObjectType.Table:
                case DatabaseObjectType.UserDefinedAggregate:
                case DatabaseObjectType.UserDefinedDataType:
                case DatabaseObjectType.UserDefinedFunction:
                case DatabaseObjectType.UserDefinedTableType:
                case DatabaseObjectType.UserDefinedType:
                case DatabaseObjectType.View:
                case DatabaseObjectType.XmlSchemaCollection:
                    return true;
                case DatabaseObjectType.DatabaseDdlTrigger:
                    // When no server object is available, DDL triggers are treated as able to have
                    // dependencies; otherwise the server's major version must be 10 or higher.
                    return this._smoScripter.Server == null || this._smoScripter.Server.VersionMajor >= 10;
                default:
                    return false;
            }
        }

        private void ScriptSingleObject(StringBuilder scriptBuilder, Urn urn, IScriptGenerationProgressEvent progressEvent)
        {
            ISchemaMigrationObjectInfo schemaObject = this.FromUrn(urn);
            // Objects that cannot be resolved or are not selected produce no header and no text,
            // and they do not change any progress count.
            if (schemaObject == null || !schemaObject.IsSelectedForMigration)
            {
                return;
            }

            // The header is written before scripting because the error handler below appends error
            // text to the same builder during the Script call, so errors appear under the header
            // and before the object's batches.
            scriptBuilder.AppendLine(this._scriptFormatter.FormatObjectHeader(schemaObject));

            bool encounteredError = false;
            // The handler captures encounteredError and scriptBuilder as locals, so each object
            // gets its own flag and error text lands inside that object's section.
            ScriptingErrorEventHandler scriptingErrorHandler = (object sender, ScriptingErrorEventArgs evtArgs) =>
            {
                encounteredError = true;
                string scriptingError = this._scriptFormatter.FormatScriptingError(evtArgs.InnerException);
                scriptBuilder.AppendLine(scriptingError);

                ITelemetryEvent errorEvent = new ScriptingObjectsTelemetryEvent(schemaObject.DatabaseObjectFullName, TelemetryScope.Error, scriptingError);
                this._logger.Log(errorEvent);

                progressEvent.Errors.Add(scriptingError);
            };

            // Indexes are switched off while a view is scripted, because view indexes are produced
            // separately by ScriptViewIndexes. They are switched back on after scripting so the
            // next object uses the normal options. If Script throws before that point, the options
            // stay off for later objects; the handler is detached either way.
            if (schemaObject.ObjectType == DatabaseObjectType.View)
            {
                this.SetScriptorIndexOptions(this._smoScripter, false);
            }

            this._smoScripter.ScriptingError += scriptingErrorHandler;
            StringCollection batches;
            try
            {
                batches = this._smoScripter.Script(urn);
            }
            finally
            {
                this._smoScripter.ScriptingError -= scriptingErrorHandler;
            }

            // An object adds at most 1 to the error count, however many error events it raised;
            // for example, three errors on one table add 1.
            if (encounteredError)
            {
                this._numObjectsWithErrors++;
            }
            else
            {
                ITelemetryEvent scriptedObjectTelemetry = new ScriptingObjectsTelemetryEvent(schemaObject.DatabaseObjectFullName, TelemetryScope.Info, null);
                this._logger.Log(scriptedObjectTelemetry);
            }

            // Update our script notification
            progressEvent.ScriptedCount++;
            // The failure count is overwritten with the running total of objects with errors
            // rather than incremented.
            progressEvent.ScriptedFailureCount = this._numObjectsWithErrors;
            progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
            this._migrationContext
                    .Monitor
                    .ScriptGenerationProgressObservers
                    .ForEach(o => o.OnNext(progressEvent));

            if (schemaObject.ObjectType == DatabaseObjectType.View)
            {
                this.SetScriptorIndexOptions(this._smoScripter, true);
            }

            // The object's batches are appended after the header and any error text; constraint
            // statements are diverted into the shared collection first.
            this.WriteBatchScripts(scriptBuilder, this.SanitizeBatches(batches));
        }

        private ISchemaMigrationObjectInfo FromUrn(Urn urn)
        {
            ISchemaMigrationObjectInfo objectInfo = null;
            // Objects that were passed in are returned as given, selection flag included.
            if (this._urnsToSchemaObjects.TryGetValue(urn, out objectInfo))
            {
                return objectInfo;
            }
            else
            {
                try
                {
                    // This could throw when it encounters object types it doesn't recognize
                    return new SchemaMigrationObjectInfo
                    {
                        ObjectName = urn.GetAttribute("Name") ?? string.Empty,
                        SchemaName = urn.GetAttribute("Schema") ?? string.Empty,
                        ObjectType = this.ToObjectType(urn.Type),
                        UrnString = urn.ToString(),
                        IsSelectedForMigration = true,
                        Eligibility = new ObjectMigrationEligibility(isEligibleForMigration: true, explanation: Resources.EligibleMessage)
                    };
                }
                catch
                {
                    // Any failure while building the info yields null, which makes
                    // ScriptSingleObject skip the URN.
                    return null;
                }
            }
        }

        private DatabaseObjectType ToObjectType(string objectType)
        {
            DatabaseObjectType parsedObjectType = DatabaseObjectType.Unknown;
            // Parses the URN type name case-sensitively, because this TryParse overload does not
            // ignore case.
            Enum.TryParse<DatabaseObjectType>(objectType, out parsedObjectType);
            return parsedObjectType;
        }

        /// <summary>
        /// All four index-related flags are set together, so one call turns index scripting fully
        /// on or off for the following Script calls.
        /// </summary>
        private void SetScriptorIndexOptions(ISmoScripter smoScripter, bool shouldScriptIndexes)
        {
            smoScripter.Options.Indexes = shouldScriptIndexes;
            smoScripter.Options.ClusteredIndexes = shouldScriptIndexes;
            smoScripter.Options.NonClusteredIndexes = shouldScriptIndexes;
            smoScripter.Options.FullTextIndexes = shouldScriptIndexes;
        }

        /// <summary>
        /// Every batch, including the last one, is followed by its own GO line.
        /// </summary>
        private void WriteBatchScripts(StringBuilder scriptBuilder, StringCollection batches)
        {
            foreach (string batch in batches)
            {
                scriptBuilder.AppendLine(batch);
                scriptBuilder.AppendLine(BatchTerminator);
            }
        }

        /**
         * This method moves ALTER TABLE ADD CONSTRAINT statements to the end of the file.
         * This is done to optimize SQL batch execution performance on the target. It is often
         * significantly faster to execute statements such as ALTER TABLE or CREATE INDEX,
         * if the table contains data.
         * GO terminator is placed after each individual statement to ensure it gets executed
         * independently
         */
        private StringCollection SanitizeBatches(StringCollection batches)
        {
            // A statement is held back when it contains both ALTER TABLE and CHECK followed by
            // words and then CONSTRAINT, or when it is an sp_addextendedproperty call with
            // @level2type=N'CONSTRAINT'. For example, "ALTER TABLE [dbo].[T] WITH CHECK ADD
            // CONSTRAINT [FK] ..." matches through "CHECK ADD CONSTRAINT", and NOCHECK also
            // matches because it contains CHECK. Extended properties on constraints are held back
            // as well, so they are written after the constraints they describe.
            StringCollection nonConstraintStatements = new StringCollection();
            foreach (string stmt in batches)
            {
                if ((Regex.IsMatch(stmt, @"ALTER\sTABLE\s", RegexOptions.IgnoreCase) && Regex.IsMatch(stmt, @"CHECK\s+[\s\w]*CONSTRAINT", RegexOptions.IgnoreCase)) ||
                    (Regex.IsMatch(stmt, @"EXEC\sSYS.SP_ADDEXTENDEDPROPERTY", RegexOptions.IgnoreCase) && Regex.IsMatch(stmt, @"@level2type=N'CONSTRAINT'", RegexOptions.IgnoreCase)))
                {
                    // The shared collection keeps the order in which statements are found across
                    // all objects, and that order is the order in which they are written at the
                    // end.
                    this._constraintStatements.Add(stmt);
                }
                else
                {
                    nonConstraintStatements.Add(stmt);
                }
            }

            return nonConstraintStatements;
        }
    }
}
