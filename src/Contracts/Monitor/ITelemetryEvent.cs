using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// This enumeration defines the telemetry event name to be associated with the telemetry event, 
    /// it acts as a key to the report
    /// </summary>
    public enum TelemetryEventName
    {
        /// <summary>
        /// Event indicating the collection of schema objects has finished
        /// </summary>
        CollectingObjectsFinished,

        /// <summary>
        /// Event indicating the meatadata scripting has been persisted
        /// </summary>
        ScriptingObjectsPersisted,

        /// <summary>
        /// Event indicating the deploying schema has been persisted
        /// </summary>
        DeployingSchemaPersisted,

        /// <summary>
        /// Event indicating the get dependency result from DependencyTracker
        /// </summary>
        GetDependency
    }

    /// <summary>
    /// This interface defines the contract for the telemetry report, implementor
    /// could issue the telemetry message with various application insights tools
    /// </summary>
    public interface ITelemetryEvent
    {
        /// <summary>
        /// telemetry event name
        /// </summary>
        TelemetryEventName EventName { get; }

        /// <summary>
        /// telemetry properties
        /// </summary>
        Dictionary<string, string> TelemetryProperties { get; }

        /// <summary>
        /// friendly message for the event
        /// </summary>
        string FriendlyMessage { get; }

        /// <summary>
        /// telemetry scope
        /// </summary>
        TelemetryScope Scope { get; }
    }

}
