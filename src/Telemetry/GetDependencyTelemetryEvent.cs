/*
 * Builds the telemetry record for a dependency lookup. The scope passed in decides whether
 * FriendlyMessage gets a formatted text, the caller's error text or nothing, and EventName is
 * always GetDependency. Both constructors set only Scope and FriendlyMessage.
 */
namespace Microsoft.SqlServer.Migration.Schema.Telemetry
{
    using System.Collections.Generic;
    using System.Globalization;

    using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

    /// <summary>
    /// Telemetry for the dependency lookup step
    /// </summary>
    public class GetDependencyTelemetryEvent : ITelemetryEvent
    {
        public TelemetryEventName EventName => TelemetryEventName.GetDependency;

        public Dictionary<string, string> TelemetryProperties { get; private set; }

        public string FriendlyMessage { get; private set; }

        public TelemetryScope Scope { get; private set; }

        public GetDependencyTelemetryEvent(string urn, TelemetryScope scope, string errorMessage = null)
        {
            this.Scope = scope;

            // Only Info and Error set a message. Any other scope leaves FriendlyMessage null, and
            // the urn appears only in the Info text.
            if (scope == TelemetryScope.Info)
            {
                this.FriendlyMessage = string.Format(
                                                CultureInfo.InvariantCulture,
                                                "Get dependency for '{0}'",
                                                urn);
            }
            else if (scope == TelemetryScope.Error)
            {
                this.FriendlyMessage = errorMessage;
            }
        }

        public GetDependencyTelemetryEvent(TelemetryScope scope, string message)
        {
            this.Scope = scope;

            // For Info, the message is prefixed with the local time from DateTimeOffset.Now and '
            // - '. For any other scope the message argument is discarded.
            if (scope == TelemetryScope.Info)
            {
                this.FriendlyMessage = string.Format(
                                                CultureInfo.InvariantCulture,
                                                "{0} - {1}",
                                                System.DateTimeOffset.Now,
                                                message);
            }
        }
    }
}
