/*
 * Carries the connection and credential settings passed around as ISqlConnector; the metadata
 * collector reads only SqlConnection.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using System.Data.Common;
using System.Security;


namespace Microsoft.SqlServer.Migration.Schema.Engine
{
    /// <summary>
    /// Every property is freely settable and nothing is validated, so values stay null until a
    /// caller assigns them.
    /// </summary>
    public class SqlConnector : ISqlConnector
    {
        /// <inheritdoc />
        public DbConnection SqlConnection { get; set; }

        /// <inheritdoc />
        public string UserID { get; set; }

        /// <inheritdoc />
        public SecureString Password { get; set; }

        /// <inheritdoc />
        public bool EncryptConnection { get; set; }

        /// <inheritdoc />
        public bool TrustServerCertificate { get; set; }

        /// <inheritdoc />
        public bool IsWindowsAuth { get; set; }
    }
}
