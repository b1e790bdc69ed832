/*
 * Extension helpers that create a parameter through the command's own provider, set its name and
 * value, add it to the command's Parameters collection and return it so the caller can set further
 * properties. In both overloads a null value is stored as DBNull.Value.
 */
namespace Microsoft.SqlServer.Migration.Schema.Utils
{
    using System;
    using System.Data;
    using System.Data.Common;

    public static class DbCommandExtensions
    {
        /// <summary>
        /// Adds a parameter without setting DbType, so the provider infers the type from the value;
        /// a null value is passed as DBNull.
        /// </summary>
        public static DbParameter AddParameter(this DbCommand dbCommand, string name, object value)
        {
            if (dbCommand == null)
            {
                throw new ArgumentNullException("dbCommand");
            }

            DbParameter parameter = dbCommand.CreateParameter();

            parameter.Value = value ?? DBNull.Value;
            parameter.ParameterName = name;

            dbCommand.Parameters.Add(parameter);

            return parameter;
        }

        public static DbParameter AddParameter(this DbCommand dbCommand, string name, object value, DbType valueType)
        {
            if (dbCommand == null)
            {
                throw new ArgumentNullException("dbCommand");
            }

            DbParameter parameter = dbCommand.CreateParameter();

            // The explicit DbType is set here, while the other overload leaves the type to the
            // provider.
            parameter.DbType = valueType;
            parameter.Value = value ?? DBNull.Value;
            parameter.ParameterName = name;

            dbCommand.Parameters.Add(parameter);

            return parameter;
        }
    }
}
