/*
 * Turns one script deployment result into a telemetry event with a timestamped message whose
 * content depends on the scope.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.SqlServer.Migration.Schema.Telemetry
{
    public class DeployingSchemaTelemetryEvent : ITelemetryEvent
    {
        public TelemetryEventName EventName => TelemetryEventName.DeployingSchemaPersisted;
        public Dictionary<string, string> TelemetryProperties { get; private set; }
        public string FriendlyMessage { get; private set; }
        public TelemetryScope Scope { get; private set; }

        public DeployingSchemaTelemetryEvent(IScriptDeploymentResult result, TelemetryScope scope)
        {
            Scope = scope;

            // Info reports progress as command number over total, for example "Deployed script
            // count: 4/10"; Error reports the result's ResultMessage; any other scope leaves
            // FriendlyMessage null.
            if (scope == TelemetryScope.Info)
            {
                // DateTimeOffset.Now is formatted with the invariant culture, so the timestamp
                // layout does not follow the user's locale.
                FriendlyMessage = string.Format(CultureInfo.InvariantCulture, "{0} - Deployed script count: {1}/{2}", DateTimeOffset.Now, result.CommandNumber, result.TotalCommandCount);
            }
            else if (scope == TelemetryScope.Error)
            {
                FriendlyMessage = string.Format(CultureInfo.InvariantCulture, "{0} - {1}", DateTimeOffset.Now, result.ResultMessage);
            }
        }
    }
}
