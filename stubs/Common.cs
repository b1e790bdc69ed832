// Stand-in for the Microsoft.SqlServer.Management.Common members the migration library calls:
// the SMO connection to a stand-in server. It is not the real SMO connection library.
using System;
using System.Security;

namespace Microsoft.SqlServer.Management.Common
{
    public enum DatabaseEngineEdition
    {
        Unknown = 0,
        Personal = 1,
        Standard = 2,
        Enterprise = 3,
        Express = 4,
        SqlDatabase = 5
    }

    public enum DatabaseEngineType
    {
        Unknown,
        Standalone,
        SqlAzureDatabase
    }

    public class SqlConnectionInfo
    {
        public enum AuthenticationMethod
        {
            NotSpecified = 0,
            SqlPassword = 2
        }
    }

    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The data source and credentials an SMO Server connects with.</summary>
    public class ServerConnection
    {
        public ServerConnection(string serverInstance)
        {
            ServerInstance = serverInstance;
            LoginSecure = true;
        }

        public ServerConnection(string serverInstance, string userName, SecureString password)
        {
            ServerInstance = serverInstance;
            Login = userName;
            SecurePassword = password;
        }

        public string ServerInstance { get; }
        public string Login { get; }
        public SecureString SecurePassword { get; }
        public bool LoginSecure { get; set; }
        public bool EncryptConnection { get; set; }
        public bool TrustServerCertificate { get; set; }
        public SqlConnectionInfo.AuthenticationMethod Authentication { get; set; }
        public int StatementTimeout { get; set; }
    }
}
