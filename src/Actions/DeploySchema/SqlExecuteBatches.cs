/*
 * Executes SQL batches one at a time on a shared connection, opening it when needed, and reports
 * each batch to either a success or a failure callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.SqlServer.Migration.Schema.Actions.DeploySchema
{
    public class SqlExecuteBatches
    {
        public async Task ExecuteBatchesAsync(
            IEnumerable<string> sqlBatches,
            DbConnection connection,
            Action<string> onSuccessAction,
            Action<string, Exception> onSqlExceptionAction,
            CancellationToken cancellationToken)
        {
            foreach (var sqlQuery in sqlBatches)
            {
                SqlException thrownException = null;

                try
                {
                    // Checked before every batch, so a connection that is not open is reopened
                    // before the next batch runs.
                    if (connection.State != ConnectionState.Open)
                    {
                        await connection.OpenAsync(cancellationToken);
                    }

                    using (var command = connection.CreateCommand())
                    {

                        command.CommandText = sqlQuery;
                        await command.ExecuteNonQueryAsync(cancellationToken);

                    }
                }
                catch (SqlException e)
                {
                    // Only a SqlException becomes a failure callback and lets the loop continue;
                    // any other exception, including cancellation, ends the whole run.
                    thrownException = e;
                }

                // The callbacks run outside the try, so an exception thrown inside a callback is
                // not caught here and stops the loop.
                if (thrownException == null)
                {
                    onSuccessAction.Invoke(sqlQuery);
                }
                else
                {
                    onSqlExceptionAction.Invoke(sqlQuery, thrownException);
                }
            }
        }
    }
}
