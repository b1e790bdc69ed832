/*
 * Opens ADO.NET SQL connections from connection strings and converts passwords between plain
 * strings and SecureString. CreateSqlConnection parses the string, opens the connection and wraps
 * it with the parsed credentials and encryption settings, using ConvertToSecureString for the
 * password.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Engine;
using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Utils
{
    /// <summary>
    /// Provides utility methods for sql connectivity using ADO
    /// </summary>
    public static class SqlConnectivityHelper
    {
       /// <summary>
       /// Open runs before the connector is built, so a connection failure throws here and no
       /// connector is returned.
       /// </summary>
       public static ISqlConnector CreateSqlConnection(string connectionString)
        {
            // Parse the connection string once and open the connection.
            var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            var sqlConnection = new SqlConnection(sqlConnectionStringBuilder.ConnectionString);
            sqlConnection.Open();

            return new SqlConnector
            {
                SqlConnection = sqlConnection,
                UserID = sqlConnectionStringBuilder.UserID,
                Password = ConvertToSecureString(sqlConnectionStringBuilder.Password),
                EncryptConnection = sqlConnectionStringBuilder.Encrypt,
                TrustServerCertificate = sqlConnectionStringBuilder.TrustServerCertificate,
                IsWindowsAuth = sqlConnectionStringBuilder.IntegratedSecurity
            };
        }

        /// <summary>
        /// Copies the SecureString into an unmanaged Unicode buffer and builds a managed string
        /// from it. The finally block zeros and frees the buffer whether or not the copy succeeded.
        /// </summary>
        public static string ConvertToUnsecureString(SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }

            IntPtr unmanagedString = IntPtr.Zero;

            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        /// <summary>
        /// Builds a read-only SecureString one character at a time. For example, "ab" gives a
        /// length of 2 and converts back to "ab" through ConvertToUnsecureString.
        /// </summary>
        public static SecureString ConvertToSecureString(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            var securePassword = new SecureString();

            try
            {
                foreach (char c in password)
                {
                    securePassword.AppendChar(c);
                }

                // Making it read-only stops callers from appending to or changing the stored
                // password.
                securePassword.MakeReadOnly();
                return securePassword;
            }
            catch
            {
                // A partly filled SecureString is disposed before the exception is rethrown.
                securePassword.Dispose();
                throw;
            }
        }
    }
}
