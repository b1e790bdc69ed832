/*
 * Builds an Info-scope telemetry event that reports the end of schema object collection. The
 * constructor writes a header line with the database, the instance and the caller-supplied total.
 * It then writes one line per object type with that type's count and how many of those objects
 * have ExistInTarget set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Telemetry
{
    public class CollectingObjectsFinishedTelemetryEvent : ITelemetryEvent
    {
        public TelemetryEventName EventName => TelemetryEventName.CollectingObjectsFinished;
        public Dictionary<string, string> TelemetryProperties { get; private set; }
        public string FriendlyMessage { get; private set; }

        public TelemetryScope Scope => TelemetryScope.Info;

        /// <summary>
        /// totalCount is printed as given and is not checked against the number of collected
        /// objects.
        /// </summary>
        public CollectingObjectsFinishedTelemetryEvent(string instanceName, string databaseName, int totalCount,
           IEnumerable<ISchemaMigrationObjectInfo> collectedObjects)
        {
            var friendlyMessageStringBuilder = new StringBuilder();

            friendlyMessageStringBuilder.AppendLine(
                string.Format(CultureInfo.InvariantCulture, "Collecting schema objects finished from {0} of {1}. Total count: {2}. ", databaseName, instanceName, totalCount));

            // Groups the objects by ObjectType; for example, three objects of one type, one of
            // them present in the target, produce a line with count 3 and "(1 exist in the
            // target)". A null collectedObjects throws ArgumentNullException here.
            var collectedObjectsGroup = collectedObjects.GroupBy(o => o.ObjectType).ToDictionary(g => g.Key, g => g.ToList());

            foreach (var dbObject in collectedObjectsGroup)
            {
                var objectType = dbObject.Key;
                var count = dbObject.Value.Count;

                friendlyMessageStringBuilder.AppendLine(
                    string.Format(CultureInfo.InvariantCulture, "{0}: {1}. ({2} exist in the target)", objectType, count, dbObject.Value.Count(o => o.ExistInTarget)));
            }

            FriendlyMessage = friendlyMessageStringBuilder.ToString();
        }
    }
}
