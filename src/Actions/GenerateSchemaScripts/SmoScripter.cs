using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Telemetry;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Microsoft.SqlServer.Management.Sdk.Sfc;

namespace Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts
{
    using Microsoft.SqlServer.Management.Smo;
    /// <summary>
    /// Custom SMO Scripter class which prefetches objects before traversing the dependencies
    /// </summary>
    public class SmoScripter : Scripter, ISmoScripter
    {
        /// <summary>
        /// Falls back to a default logger when none is given, so logging calls never see a null
        /// logger.
        /// </summary>
        private ISchemaMigrationLogger _logger;
        private ISchemaMigrationModel _migrationContext;

        // This specific list of object types was obtained from SMO. This is the optimal list for 100-120 databases.
        // Assumes that prefetching unnecessary types will hurt performance and that
        // 500+ databases, will not be migrated at a time due to space constraints of the JSON doc DB.
        private IList<Type> _objectTypes = new List<Type>
        {
            typeof(Table),
            typeof(View),
            typeof(PartitionScheme),
            typeof(PartitionFunction),
            typeof(StoredProcedure),
            typeof(User),
            typeof(Default),
            typeof(Rule),
            typeof(UserDefinedFunction),
            typeof(ExtendedStoredProcedure),
            typeof(UserDefinedType),
            typeof(UserDefinedTableType),
            typeof(UserDefinedAggregate),
            typeof(XmlSchemaCollection),
            typeof(SqlAssembly),
            typeof(Schema),
            typeof(DatabaseRole),
            typeof(UserDefinedDataType),
            typeof(Sequence)
        };

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="model">Migration Context</param>
        public SmoScripter(ISchemaMigrationModel model, ISchemaMigrationLogger logger = null)
        {
            _logger = logger ?? new SchemaMigrationLogger();
            _migrationContext = model;
        }

        /// <summary>
        /// Helper method to allow specifying the type of objects which SMO needs to pre-fetch metadata
        /// Default SMO behavior is to pre-fetch all SQL types.
        /// </summary>
        /// <param name="databaseName">Name of the Database</param>
        public void PrefetchObjectsImp(string databaseName, IScriptGenerationProgressEvent progressEvent)
        {
            _logger.Log(new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Prefetching objects started *****/"));
            // Progress is reported once before prefetching starts, so observers see the prefetch
            // stage even when it takes a long time.
            progressEvent.Status = ScriptGenerationInternalStatus.PrefetchObjects;
            progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
            _migrationContext.Monitor.ScriptGenerationProgressObservers.ForEach(o => o.OnNext(progressEvent));
            // Major version 13 and above prefetch the whole database in one call; older servers go
            // through the type list below.
            if (Server.Version.Major >= 13) //Server 2016+
            {
                // Prefetch all objects at once.
                Server.Databases[databaseName].PrefetchObjects();
            }
            else
            {
                // Previous behavior iterates over a specific list of objects where prefetch, is optimial
                var database = Server.Databases[databaseName];
                foreach (var type in _objectTypes)
                {
                    database.PrefetchObjects(type);
                    // Progress is reported again only when more than 30 seconds have passed since
                    // the last report, to keep observers from treating a long prefetch as stalled
                    // without flooding them.
                    if (DateTimeOffset.UtcNow.Subtract(progressEvent.LastReportTimestamp).TotalSeconds > 30)
                    {
                        progressEvent.LastReportTimestamp = DateTimeOffset.UtcNow;
                        _migrationContext.Monitor.ScriptGenerationProgressObservers.ForEach(o => o.OnNext(progressEvent));
                    }
                }
            }
            _logger.Log(new ScriptingObjectsTelemetryEvent(TelemetryScope.Info, "/***** Prefetching objects finished *****/"));
        }

        /// <summary>
        /// Generates scripts for the specified the SMO object.
        /// </summary>
        /// <param name="urn">SMO Object URN</param>
        /// <returns>Script</returns>
        public StringCollection Script(Urn urn)
        {
            // Server comes from the SMO Scripter base and must be set before scripting; the check
            // gives a clear error instead of one from deep inside SMO.
            if (Server == null)
            {
                throw new InvalidOperationException("Server is null");
            }
            return Script(new[] { urn });
        }

        /// <summary>
        /// Generates scripts for the specified the SMO object.
        /// </summary>
        /// <param name="sqlSmoObject">SMO Object </param>
        /// <returns>Script</returns>
        public StringCollection ScriptSqlSmoObjects(SqlSmoObject[] sqlSmoObject)
        {
            if (Server == null)
            {
                throw new InvalidOperationException("Server is null");
            }
            return Script(sqlSmoObject);
        }

        /// <summary>
        /// Returns the a list of URN sorted by their type level starting at the highest level
        /// </summary>
        /// <param name="urns">list of urns to be sorted.</param>
        /// <returns></returns>
        public IList<Urn> GetUrnsSortedByDependency(IList<Urn> urns)
        {
            if (Server == null)
            {
                throw new InvalidOperationException("Server is null");
            }
            List<Urn> retValUrns = new List<Urn>();
            // An empty input returns an empty list before the first URN is read.
            if (!urns.Any())
            {
                return retValUrns;
            }
            // The first URN's database sets the scope; dependencies found in any other database
            // are dropped below.
            Urn dbUrn = GetDatabaseUrn(urns.First());

            if (dbUrn == null)
            {
                var message = String.Format(CultureInfo.InvariantCulture, "No parent database URN found for {0}",
                    urns.First());
                _logger.Log(new GetDependencyTelemetryEvent(urns.First(), TelemetryScope.Error, message));
                throw new InvalidOperationException(message);
            }

            // The second argument asks for parents, so objects come out ordered with dependencies
            // before the objects that need them.
            var dependencyTree = DiscoverDependencies(urns.ToArray(), true);
            var orderedCollection = WalkDependencies(dependencyTree);

            foreach (DependencyCollectionNode dependencyCollectionNode in orderedCollection)
            {
                // References SMO could not resolve to a real object are skipped, since there is
                // nothing to script for them.
                if (IsUnresolvedEntity(dependencyCollectionNode.Urn))
                {
                    continue;
                }
                Urn currentDbUrn = GetDatabaseUrn(dependencyCollectionNode.Urn);
                // Dependencies that reach into other databases are left out so the result only
                // scripts objects from the source database.
                if (currentDbUrn == dbUrn)
                {
                    retValUrns.Add(dependencyCollectionNode.Urn);
                }
            }
            return retValUrns;
        }

        /// <summary>
        /// Identifies unresolved entities.
        /// </summary>
        /// <param name="urn">SMO SQL Urn</param>
        /// <returns>True or false</returns>
        private bool IsUnresolvedEntity(Urn urn)
        {
            return string.Equals(urn.Type, "UnresolvedEntity", StringComparison.OrdinalIgnoreCase);

        }

        /// <summary>
        /// Finds the URN of the database that contains the given object.
        /// </summary>
        /// <param name="urn">SMO SQL Urn</param>
        /// <returns>Database URN, or null if there is none</returns>
        private Urn GetDatabaseUrn(Urn urn)
        {
            Urn dbUrn = urn;
            // Walks up the parent chain until a Database node is found; for a server-level URN
            // with no database ancestor this returns null.
            while (dbUrn != null && !string.Equals(dbUrn.Type, "Database", StringComparison.OrdinalIgnoreCase))
            {
                dbUrn = dbUrn.Parent;
            }
            return dbUrn;
        }


        #region ISMO Scripter Overrides

        /// <summary>
        /// Default implementation of the ScriptingError event handler
        /// </summary>
        event ScriptingErrorEventHandler ISmoScripter.ScriptingError
        {
            // Forwards the interface event to the SMO base class event, so handlers attached
            // through the interface receive its notifications.
            add
            {
                ScriptingError += value;
            }
            remove
            {
                ScriptingError -= value;
            }
        }

        /// <summary>
        /// Default implementation of the DiscoveryProgress handler
        /// </summary>
        event ProgressReportEventHandler ISmoScripter.DiscoveryProgress
        {
            add
            {
                DiscoveryProgress += value;
            }
            remove
            {
                DiscoveryProgress -= value;
            }
        }

        /// <summary>
        /// Default implementation of the scripting source server property
        /// </summary>
        Server ISmoScripter.Server
        {
            get
            {
                return Server;
            }
            set
            {
                Server = value;
            }
        }

        /// <summary>
        /// Default implementation of the scripting options
        /// </summary>
        ScriptingOptions ISmoScripter.Options
        {
            get
            {
                return Options;
            }
            set
            {
                Options = value;
            }
        }

        /// <summary>
        /// Forwards to the base Scripter prefetch switch, so it can be set through the interface.
        /// </summary>
        bool ISmoScripter.PrefetchObjects
        {
            get
            {
                return PrefetchObjects;
            }
            set
            {
                PrefetchObjects = value;
            }
        }
        #endregion
    }
}
