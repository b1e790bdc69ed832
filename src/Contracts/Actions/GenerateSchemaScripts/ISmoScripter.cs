using System.Collections.Generic;
using System.Collections.Specialized;

using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts
{
    using Microsoft.SqlServer.Management.Smo;
    /// <summary>
    /// Smo Scripter interface
    /// </summary>
    public interface ISmoScripter
    {
        /// <summary>
        /// Server object
        /// </summary>
        Server Server { get; set; }
        
        /// <summary>
        /// Scripting Option
        /// </summary>
        ScriptingOptions Options { get; set; }

        /// <summary>
        /// Prefetch objects which will be scripted
        /// </summary>
        bool PrefetchObjects { get; set; }
        
        /// <summary>
        /// ScriptingError event handler
        /// </summary>
        event ScriptingErrorEventHandler ScriptingError;

        /// <summary>
        /// Discovery Progress event handler by Prefetch
        /// </summary>
        event ProgressReportEventHandler DiscoveryProgress;

        /// <summary>
        /// Generates scripted objects
        /// </summary>
        /// <param name="urn">The urn of the object type</param>
        /// <returns>Scripted text for the object</returns>
	    StringCollection Script(Urn urn);

        /// <summary>
        /// Generates scripted objects
        /// </summary>
        /// <param name="sqlSmoObject">Sql Smo Objects to be scripted</param>
        /// <returns>Scripted text for the object</returns>
        StringCollection ScriptSqlSmoObjects(SqlSmoObject[] sqlSmoObject);

        /// <summary>
        /// Sorts and gets correct order of execution for the smo url objects based on depenedencies
        /// </summary>
        /// <param name="urns">Smo urn list (objects)</param>
        IList<Urn> GetUrnsSortedByDependency(IList<Urn> urns);

        /// <summary>
        /// Calls static method to prefetch all objects from database
        /// </summary>
        /// <param name="databaseName">Database Name</param>
        /// <param name="progressEvent">Script generation progress event</param>
        void PrefetchObjectsImp(string databaseName, IScriptGenerationProgressEvent progressEvent);
    }
}
