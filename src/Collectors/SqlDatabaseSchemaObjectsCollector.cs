/*
 * Lists the user objects of one database with a single query that unions sys.objects and several
 * other catalog views. The query gives each kind a number, and every row becomes a
 * DatabaseObjectInfo holding the object's name, its schema and an SMO-style URN. The server
 * version decides which condition is spliced into the query to tell user table types apart from
 * other user types. Rows keep the order the server returns them in, because the query has no ORDER
 * BY. Single quotes are escaped only when the URN is built, while the database name reaches the
 * query as a parameter.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Collectors;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using Microsoft.SqlServer.Migration.Schema.Models;
using Microsoft.SqlServer.Migration.Schema.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.SqlServer.Migration.Schema.Collectors
{
    /// <summary>
    /// Collector of the user objects of the connected database, as SMO URNs
    /// </summary>
    public class SqlDatabaseSchemaObjectsCollector : ISqlDatabaseSchemaObjectsCollector
    {
        /// <summary>
        /// Query listing the user objects of the connected database. Each source gives a type code
        /// (a sys.objects type, a sys.database_principals type_desc, or a name of its own) that the
        /// CASE turns into the numbering of <see cref="UrnTypes"/>. System objects, the built-in
        /// schemas and principals and the fixed roles are left out.
        /// </summary>
        private const string SqlSelectDatabaseObjectsQueryText = @"
            select
                cast(SERVERPROPERTY('servername') as nvarchar(128)) as server_name,
                obj.object_name,
                obj.schema_name,
                case obj.type_code
                    when 'U' then 1 when 'V' then 2 when 'P' then 3 when 'PC' then 3
                    when 'FN' then 4 when 'IF' then 4 when 'TF' then 4 when 'FS' then 4 when 'FT' then 4
                    when 'SN' then 5 when 'SO' then 6 when 'AF' then 7 when 'D' then 8 when 'R' then 9
                    when 'SCHEMA' then 10 when 'TYPE' then 11 when 'TABLE_TYPE' then 12 when 'CLR_TYPE' then 13
                    when 'XML_SCHEMA_COLLECTION' then 14 when 'ASSEMBLY' then 15 when 'PLAN_GUIDE' then 16
                    when 'FULLTEXT_CATALOG' then 17 when 'DDL_TRIGGER' then 18
                    when 'SQL_USER' then 19 when 'WINDOWS_USER' then 19 when 'WINDOWS_GROUP' then 19
                    when 'EXTERNAL_USER' then 19 when 'EXTERNAL_GROUP' then 19
                    when 'CERTIFICATE_MAPPED_USER' then 19 when 'ASYMMETRIC_KEY_MAPPED_USER' then 19
                    when 'DATABASE_ROLE' then 20 when 'APPLICATION_ROLE' then 21
                end as object_type
            from (
                select o.name as object_name, s.name as schema_name, rtrim(o.type) as type_code
                from sys.objects o join sys.schemas s on s.schema_id = o.schema_id
                where o.is_ms_shipped = 0 and o.parent_object_id = 0
                union all
                select s.name, null, 'SCHEMA' from sys.schemas s
                where s.schema_id > 4 and s.schema_id < 16384
                union all
                select t.name, s.name,
                    case when {0} then 'TABLE_TYPE' when t.is_assembly_type = 1 then 'CLR_TYPE' else 'TYPE' end
                from sys.types t join sys.schemas s on s.schema_id = t.schema_id
                where t.is_user_defined = 1
                union all
                select x.name, s.name, 'XML_SCHEMA_COLLECTION'
                from sys.xml_schema_collections x join sys.schemas s on s.schema_id = x.schema_id
                where x.xml_collection_id > 1
                union all
                select a.name, null, 'ASSEMBLY' from sys.assemblies a where a.is_user_defined = 1
                union all
                select p.name, null, 'PLAN_GUIDE' from sys.plan_guides p
                union all
                select c.name, null, 'FULLTEXT_CATALOG' from sys.fulltext_catalogs c
                union all
                select tr.name, null, 'DDL_TRIGGER' from sys.triggers tr where tr.parent_class = 0 and tr.is_ms_shipped = 0
                union all
                select dp.name, null, dp.type_desc from sys.database_principals dp
                where dp.principal_id > 4 and dp.is_fixed_role = 0 and dp.name not like '##%'
            ) as obj
            where DB_NAME() = @DatabaseName";

        /// <summary>
        /// sys.types has is_table_type from SQL Server 2008 (major version 10) on.
        /// </summary>
        private const string TableTypeCondition = "t.is_table_type = 1";
        /// <summary>
        /// This condition is never true, so on older servers every user type is classed as a CLR
        /// type or a plain type.
        /// </summary>
        private const string NoTableTypeCondition = "1 = 0";

        /// <summary>
        /// URN type of each object_type number of the query, and whether the object is in a schema.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, (string UrnType, bool InSchema)> UrnTypes = new Dictionary<int, (string, bool)>
        {
            { 1, ("Table", true) }, { 2, ("View", true) }, { 3, ("StoredProcedure", true) }, { 4, ("UserDefinedFunction", true) },
            { 5, ("Synonym", true) }, { 6, ("Sequence", true) }, { 7, ("UserDefinedAggregate", true) }, { 8, ("Default", true) },
            { 9, ("Rule", true) }, { 10, ("Schema", false) }, { 11, ("UserDefinedDataType", true) }, { 12, ("UserDefinedTableType", true) },
            { 13, ("UserDefinedType", true) }, { 14, ("XmlSchemaCollection", true) }, { 15, ("SqlAssembly", false) },
            { 16, ("PlanGuide", false) }, { 17, ("FullTextCatalog", false) }, { 18, ("DdlTrigger", false) },
            { 19, ("User", false) }, { 20, ("Role", false) }, { 21, ("ApplicationRole", false) }
        };

        /// <inheritdoc />
        public async Task<IList<IDatabaseObjectInfo>> CollectAsync(DbConnection connection, string serverVersion, string databaseName, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the arguments, so a token that is already cancelled
            // throws even when the connection is null.
            cancellationToken.ThrowIfCancellationRequested();

            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }
            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentNullException(nameof(databaseName));
            }

            Version version;
            // A version that cannot be parsed, including null, is treated as one that has table
            // types. For example, 9.00.5000 gives major 9 and no table types, while 12.0.2000.8
            // gives major 12 and table types.
            bool hasTableTypes = !Version.TryParse(serverVersion, out version) || version.Major >= 10;

            var objects = new List<IDatabaseObjectInfo>();
            using (DbCommand dbCommand = connection.CreateCommand())
            {
                // The condition is spliced in with string.Format. The query text must therefore
                // contain no braces other than {0}, or Format would treat them as placeholders or
                // throw.
                dbCommand.CommandText = string.Format(CultureInfo.InvariantCulture, SqlSelectDatabaseObjectsQueryText,
                    hasTableTypes ? TableTypeCondition : NoTableTypeCondition);
                // The query keeps rows only where DB_NAME() equals this parameter. If the
                // connection is on a different database, the result is an empty list, not an
                // error.
                dbCommand.AddParameter("DatabaseName", databaseName, DbType.String);

                using (DbDataReader sqlReader = await dbCommand.ExecuteReaderAsync(cancellationToken))
                {
                    while (await sqlReader.ReadAsync(cancellationToken))
                    {
                        // A type the CASE does not number comes back NULL and is skipped.
                        if (DBNull.Value.Equals(sqlReader["object_type"]))
                        {
                            continue;
                        }

                        // ObjectType holds the CASE number as text, for example 1 for a table, and
                        // ToUrnString parses it back. SchemaName stays null for the kinds the
                        // query lists without a schema.
                        var queryObject = new QueryDatabaseObject
                        {
                            ObjectName = Convert.ToString(sqlReader["object_name"], CultureInfo.InvariantCulture),
                            SchemaName = DBNull.Value.Equals(sqlReader["schema_name"]) ? null : Convert.ToString(sqlReader["schema_name"], CultureInfo.InvariantCulture),
                            ObjectType = Convert.ToString(sqlReader["object_type"], CultureInfo.InvariantCulture)
                        };
                        // The server name is read from every row. Rows of a single query all come
                        // from the same server, so every URN gets the same server segment.
                        string serverName = Convert.ToString(sqlReader["server_name"], CultureInfo.InvariantCulture);

                        // The stored object keeps only its name, its schema and the URN, so the
                        // object's type survives only as the type segment inside the URN.
                        objects.Add(new DatabaseObjectInfo
                        {
                            ObjectName = queryObject.ObjectName,
                            SchemaName = queryObject.SchemaName,
                            UrnString = ToUrnString(serverName, databaseName, queryObject)
                        });
                    }
                }
            }

            return objects;
        }

        /// <summary>
        /// Builds the SMO URN of an object, e.g.
        /// Server[@Name='srv']/Database[@Name='db']/Table[@Name='T' and @Schema='dbo'].
        /// </summary>
        private static string ToUrnString(string serverName, string databaseName, IQueryDatabaseObject queryObject)
        {
            // The CASE only yields numbers from 1 to 21, and each has an entry in UrnTypes. Rows
            // that pass the NULL check therefore always find a URN type here.
            var urnType = UrnTypes[int.Parse(queryObject.ObjectType, CultureInfo.InvariantCulture)];
            // In-schema kinds come only from subqueries that join sys.schemas, so their schema
            // name is not null here. For example, number 1 with object T in schema dbo gives
            // Table[@Name='T' and @Schema='dbo'], and number 10 with name Sales gives
            // Schema[@Name='Sales'].
            string objectSegment = urnType.InSchema
                ? string.Format(CultureInfo.InvariantCulture, "{0}[@Name='{1}' and @Schema='{2}']", urnType.UrnType, Escape(queryObject.ObjectName), Escape(queryObject.SchemaName))
                : string.Format(CultureInfo.InvariantCulture, "{0}[@Name='{1}']", urnType.UrnType, Escape(queryObject.ObjectName));

            return string.Format(CultureInfo.InvariantCulture, "Server[@Name='{0}']/Database[@Name='{1}']/{2}",
                Escape(serverName), Escape(databaseName), objectSegment);
        }

        private static string Escape(string value)
        {
            // A single quote is doubled so that it cannot end the quoted value in the URN; for
            // example, O'Brien becomes O''Brien.
            return value.Replace("'", "''");
        }
    }
}
