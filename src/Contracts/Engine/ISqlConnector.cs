using System.Data.Common;
using System.Security;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Engine
{
    /// <summary>
    /// SQL Connector.
    /// </summary>
    public interface ISqlConnector
    {
        /// <summary>
        /// SQL connection.
        /// </summary>
        DbConnection SqlConnection { get; set; }

        /// <summary>
        /// User ID to connect to the server.
        /// </summary>
        string UserID { get; set; }

        /// <summary>
        /// Password to connect to the server.
        /// </summary>
        SecureString Password { get; set; }

        /// <summary>
        /// Whether to encrypt connection.
        /// </summary>
        bool EncryptConnection { get; set; }

        /// <summary>
        /// Whether to trust server certificate.
        /// </summary>
        bool TrustServerCertificate { get; set; }

        /// <summary>
        /// Whether to use Windows Auth or not.
        /// </summary>
        bool IsWindowsAuth { get; set; }
    }
}
