
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts
{
    using Microsoft.SqlServer.Management.Smo;
    // Remark: Make interface public to provide mocking in Unit Testing
    /// <summary>
    /// Smo Object Creator interface
    /// </summary>
    public interface ISmoObjectCreator
    {
        /// <summary>
        /// Creates SMO Server object based on ISqlConnector interface
        /// </summary>
        /// <param name="connection">Database connection</param>
        Server GetSmoServerObject(ISqlConnector connection);
        
        /// <summary>
        /// Creates SMO Server object for Azure SQL Database
        /// </summary>
        /// <param name="connection">Database connection</param>
        Server GetSmoAzureDbServerObject(ISqlConnector connection);
    }
}
