using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;

namespace Microsoft.SqlServer.Migration.Schema.SchemaInfo
{
    /// <summary>
    /// A server taking part in the migration: how to reach it and its version.
    /// </summary>
    public class ServerInfo
    {
        public ISqlConnector SqlConnector { get; set; }

        /// <summary>
        /// Version in [major#].[minor#].[build#] format e.g. 15.0.2000.5
        /// </summary>
        public string ServerVersion { get; set; }
    }

    /// <summary>
    /// The target server, with the result of validating its server objects.
    /// </summary>
    public class TargetServerInfo : ServerInfo
    {
        public ValidationResult ServerValidationResult { get; set; }
    }
}
