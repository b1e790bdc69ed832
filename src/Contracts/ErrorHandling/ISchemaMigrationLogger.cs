using System.Collections.Generic;

using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling
{
    /// <summary>
    /// This interface defines the log contract for the telemetry data
    /// </summary>
    public interface ISchemaMigrationLogger
    {
        /// <summary>
        /// log the error
        /// </summary>
        /// <param name="error">object devired from IErrorModel interface</param>
        /// <param name="level">severity level of the error</param>
        /// <param name="scope">severity scope level of the error</param>
        void Log(IErrorModel error, ErrorLevel level, TelemetryScope scope);

        /// <summary>
        /// log the errors
        /// </summary>
        /// <param name="errors">list of error models</param>
        /// <param name="level">severity level of the errors</param>
        /// <param name="scope">severity scope level of the errors</param>
        void Log(List<IErrorModel> errors, ErrorLevel level, TelemetryScope scope);

        /// <summary>
        /// log the telemetry data
        /// </summary>
        /// <param name="scope">telemetry scope</param>
        /// <param name="telemetries">telemetry data</param>
        void Log(TelemetryScope scope, params string[] telemetries);

        /// <summary>
        /// log the telemetry event
        /// </summary>
        /// <param name="evnt">telemetry event</param>
        void Log(ITelemetryEvent evnt);
    }

}
