using System;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;

namespace Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts
{
    using Microsoft.SqlServer.Management.Smo;
    /// <summary>
    /// This generic SMO object creator instantiates all SMO objects used in SchemaScripting Action
    /// </summary>
    public class SmoObjectCreator : ISmoObjectCreator
    {
        /// <summary>
        /// Helper method to instantiate an SMO standalone server object
        /// </summary>
        /// <param name="connection">Sql connector</param>
        /// <returns>SMO representation of the standalone server</returns>
        public Server GetSmoServerObject(ISqlConnector connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            ServerConnection serverConnection;

            // With Windows authentication, a user ID is passed on only when one is set; otherwise
            // the connection uses the current process identity.
            if (connection.IsWindowsAuth)
            {
                if (string.IsNullOrEmpty(connection.UserID))
                {
                    serverConnection = new ServerConnection(connection.SqlConnection.DataSource);
                }
                else
                {
                    serverConnection = new ServerConnection(connection.SqlConnection.DataSource, connection.UserID,
                        connection.Password);
                }

                // Set after either constructor so both Windows branches use integrated security,
                // even when a user ID and password were supplied.
                serverConnection.LoginSecure = true;
            }
            else
            {
                serverConnection = new ServerConnection(connection.SqlConnection.DataSource, connection.UserID,
                    connection.Password);
            }
            serverConnection.EncryptConnection = connection.EncryptConnection;
            serverConnection.TrustServerCertificate = connection.TrustServerCertificate;

            Server smoServer = new Server(serverConnection);

            // Zero removes the statement time limit, so long scripting and prefetch queries on
            // large databases are not cut off.
            smoServer.ConnectionContext.StatementTimeout = 0;

            return smoServer;
        }

        /// <summary>
        /// Helper method to instantiate an SMO object representation
        /// for an Azure DB instance.
        /// </summary>
        /// <param name="connection">Sql connector</param>
        /// <returns>SMO representation of the Azure DB instance.</returns>
        public Server GetSmoAzureDbServerObject(ISqlConnector connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connectionInfo");
            }

            ServerConnection serverConnection = new ServerConnection(connection.SqlConnection.DataSource,
                connection.UserID, connection.Password);
            // The Azure path always uses SQL password authentication, whatever the connector's
            // IsWindowsAuth says.
            serverConnection.Authentication = SqlConnectionInfo.AuthenticationMethod.SqlPassword;
            serverConnection.EncryptConnection = connection.EncryptConnection;
            serverConnection.TrustServerCertificate = connection.TrustServerCertificate;

            // Zero removes the statement time limit, as for the standalone server.
            serverConnection.StatementTimeout = 0;

            return new Server(serverConnection);
        }
    }
}
