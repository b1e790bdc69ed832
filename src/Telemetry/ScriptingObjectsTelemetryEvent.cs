/*
 * Creates telemetry events for object scripting, either naming one scripted object or carrying a
 * free-form message, each stamped with the current time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Telemetry
{
    public class ScriptingObjectsTelemetryEvent : ITelemetryEvent
    {
        public TelemetryEventName EventName => TelemetryEventName.ScriptingObjectsPersisted;
        public Dictionary<string, string> TelemetryProperties { get;  private set; }
        public string FriendlyMessage { get; private set; }

        public TelemetryScope Scope { get; private set; }

        /// <summary>
        /// errorMessage appears only in the Error-scope text; with Info it is ignored, and other
        /// scopes leave FriendlyMessage null.
        /// </summary>
        public ScriptingObjectsTelemetryEvent(string objectFullName, TelemetryScope scope, string errorMessage = null)
        {
            Scope = scope;

            if (scope == TelemetryScope.Info)
            {
                FriendlyMessage = string.Format(CultureInfo.InvariantCulture, "{0} - Scripted object: {1}", DateTimeOffset.Now, objectFullName);
            }
            else if (scope == TelemetryScope.Error)
            {
                // A null errorMessage formats as an empty string, leaving the text ending in "with
                // error: ".
                FriendlyMessage = string.Format(CultureInfo.InvariantCulture, "{0} - Scripted object: {1} with error: {2}", DateTimeOffset.Now, objectFullName, errorMessage);
            }        
        }

        /// <summary>
        /// Only Info scope produces a message here; with any other scope FriendlyMessage stays null
        /// and the message argument is unused.
        /// </summary>
        public ScriptingObjectsTelemetryEvent(TelemetryScope scope, string message)
        {
            Scope = scope;

            if (scope == TelemetryScope.Info)
            {
                FriendlyMessage = string.Format(CultureInfo.InvariantCulture, "{0} - {1}", DateTimeOffset.Now, message);
            }
        }
    }
}
