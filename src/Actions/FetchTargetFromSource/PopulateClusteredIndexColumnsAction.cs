/*
 * Runs one catalog query per table in the given object list and stores, on each table's object,
 * the key columns of its clustered index in key order. Objects that are not tables are skipped and
 * keep whatever value they had. An empty list means the table has no clustered index or OBJECT_ID
 * resolved nothing. A failing query stops the loop, leaving the tables before it filled and the
 * rest untouched. The target version takes no part in the query and only appears in the final log
 * line.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions;
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.FetchTargetMetadata;
using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;
using Microsoft.SqlServer.Migration.Schema.Models;
using Microsoft.SqlServer.Migration.Schema.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace Microsoft.SqlServer.Migration.Schema.Actions.FetchTargetFromSource
{
    /// <summary>
    /// Reads the key columns of each target table's clustered index, in key order.
    /// </summary>
    public class PopulateClusteredIndexColumnsAction : SchemaMigrationBaseAction, IPopulateClusteredIndexColumnsAction
    {
        /// <summary>
        /// Key columns of the clustered index (type 1) of one table, in key order.
        /// </summary>
        private const string SqlSelectClusteredIndexColumnsQueryText = @"
            select c.name as column_name
            from sys.indexes i
                join sys.index_columns ic on ic.object_id = i.object_id and ic.index_id = i.index_id
                join sys.columns c on c.object_id = ic.object_id and c.column_id = ic.column_id
            where i.object_id = OBJECT_ID(QUOTENAME(@SchemaName) + N'.' + QUOTENAME(@TableName))
                and i.type = 1 and ic.key_ordinal > 0
            order by ic.key_ordinal";

        /// <summary>
        /// The query reads catalog views that every supported target version has, so the version
        /// changes nothing in it.
        /// </summary>
        private readonly ServerVersion _targetServerVersion;

        public PopulateClusteredIndexColumnsAction(ServerVersion targetServerVersion, ISchemaMigrationModel migrationModel, ISchemaMigrationLogger logger)
            : base(migrationModel, logger)
        {
            // A null version is rejected here rather than at the log call, which runs only after
            // all tables are read.
            _targetServerVersion = targetServerVersion ?? throw new ArgumentNullException(nameof(targetServerVersion));
        }

        public void Execute(IList<ISchemaMigrationObjectInfo> targetObjects, ISqlConnector targetConnection)
        {
            if (targetObjects == null)
            {
                throw new ArgumentNullException(nameof(targetObjects));
            }
            if (targetConnection == null)
            {
                throw new ArgumentNullException(nameof(targetConnection));
            }

            // The filter matches on ObjectType alone, so views and other objects never reach the
            // query.
            foreach (var table in targetObjects.Where(o => o.ObjectType == DatabaseObjectType.Table))
            {
                // A new command is made for each table on the caller's connection. That connection
                // has to be open already, because it is neither opened nor closed here.
                using (DbCommand dbCommand = targetConnection.SqlConnection.CreateCommand())
                {
                    dbCommand.CommandText = SqlSelectClusteredIndexColumnsQueryText;
                    // The names go in as parameters and are bracketed by QUOTENAME inside the
                    // query, so unusual names still resolve. For example, schema Sales and table
                    // Order Line become OBJECT_ID of [Sales].[Order Line].
                    dbCommand.AddParameter("SchemaName", table.SchemaName, DbType.String);
                    dbCommand.AddParameter("TableName", table.ObjectName, DbType.String);
                    var columns = new List<string>();
                    using (DbDataReader sqlReader = dbCommand.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            columns.Add(Convert.ToString(sqlReader["column_name"], CultureInfo.InvariantCulture));
                        }
                    }
                    // The list is assigned even when it is empty, and it replaces any list the
                    // object already had.
                    table.ClusteredIndexColumns = columns;
                }
            }

            // This line is logged once, after every table has been read, and only if no query
            // threw.
            Logger.Log(TelemetryScope.SchemaObjectsValidation, string.Format(CultureInfo.InvariantCulture,
                "Clustered index columns read for target version {0}.", _targetServerVersion.Version));
        }
    }
}
