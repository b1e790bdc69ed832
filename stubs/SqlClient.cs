// Stand-in for the System.Data.SqlClient members the migration library calls, connecting to the
// in-process stand-in servers of SqlServerStandIn. It is not the real client library.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SqlServerStandIn;

namespace System.Data.SqlClient
{
    /// <summary>An error reported by the stand-in server, with SQL Server's error number.</summary>
    public sealed class SqlException : DbException
    {
        internal SqlException(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource => Get("Data Source", "Server", "Address");
        public string InitialCatalog => Get("Initial Catalog", "Database");
        public string UserID => Get("User ID", "UID", "User");
        public string Password => Get("Password", "PWD");
        public bool Encrypt => Flag("Encrypt");
        public bool TrustServerCertificate => Flag("TrustServerCertificate");
        public bool IntegratedSecurity => Flag("Integrated Security") || Flag("Trusted_Connection");

        private string Get(params string[] keys)
        {
            foreach (var key in keys)
            {
                if (TryGetValue(key, out var value)) return Convert.ToString(value);
            }
            return string.Empty;
        }

        /// <summary>
        /// Values other than true, yes or SSPI read as false here, whereas the real builder rejects
        /// an invalid value for these keywords.
        /// </summary>
        private bool Flag(string key)
        {
            string value = Get(key);
            return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("SSPI", StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class SqlConnection : DbConnection
    {
        private ConnectionState _state = ConnectionState.Closed;
        private SqlConnectionStringBuilder _builder;
        private string _database;

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => _builder.ConnectionString;
            set => _builder = new SqlConnectionStringBuilder(value);
        }

        public override string Database => _database ?? _builder.InitialCatalog;
        public override string DataSource => _builder.DataSource;
        /// <summary>
        /// Answers even while the connection is closed, and gives null for an unknown server. The
        /// real SqlConnection throws InvalidOperationException when the connection is closed.
        /// </summary>
        public override string ServerVersion => StandInServer.Find(DataSource)?.ProductVersion;
        public override ConnectionState State => _state;
        internal DatabaseEntry Catalog { get; private set; }

        /// <summary>Checks the server, the login and the database, as a real connection does.</summary>
        public override void Open()
        {
            // Opening a connection that is already open succeeds again here, unlike SqlConnection,
            // which throws InvalidOperationException. Encrypt and TrustServerCertificate are not
            // used.
            var (server, _) = StandInServer.Connect(DataSource, _builder.UserID, _builder.Password, _builder.IntegratedSecurity);
            string name = string.IsNullOrEmpty(_builder.InitialCatalog) ? "master" : _builder.InitialCatalog;
            Catalog = server.FindDatabase(name) ?? throw new SqlException(4060, $"Cannot open database \"{name}\" requested by the login. The login failed.");
            _database = Catalog.Name;
            _state = ConnectionState.Open;
        }

        public override void Close() => _state = ConnectionState.Closed;

        public override void ChangeDatabase(string databaseName)
        {
            Catalog = Catalog.Server.FindDatabase(databaseName) ?? throw new SqlException(911, $"Database '{databaseName}' does not exist. Make sure that the name is entered correctly.");
            _database = Catalog.Name;
        }

        /// <summary>
        /// Transactions are not supported by this stub, unlike SqlConnection.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();

        protected override DbCommand CreateDbCommand() => new SqlCommand { Connection = this };
    }

    public sealed class SqlCommand : DbCommand
    {
        private readonly SqlParameterCollection _parameters = new SqlParameterCollection();

        public new SqlConnection Connection { get; set; }
        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get => Connection; set => Connection = (SqlConnection)value; }
        protected override DbParameterCollection DbParameterCollection => _parameters;
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Cancel and Prepare do nothing here.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlParameter();

        public override int ExecuteNonQuery()
        {
            TSqlEngine.Execute(OpenCatalog(), CommandText);
            // Always returns -1, whereas SqlCommand returns the rows affected by INSERT, UPDATE or
            // DELETE.
            return -1;
        }

        public override object ExecuteScalar()
        {
            var table = Query();
            return table.Rows.Count > 0 ? table.Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new DataTableReader(Query());

        private DataTable Query()
        {
            var values = _parameters.Items.ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value, StringComparer.OrdinalIgnoreCase);
            return TSqlEngine.Query(OpenCatalog(), CommandText, values);
        }

        private DatabaseEntry OpenCatalog()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection. The connection's current state is closed.");
            }
            return Connection.Catalog;
        }
    }

    public sealed class SqlParameter : DbParameter
    {
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() => DbType = DbType.String;
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        internal List<DbParameter> Items { get; } = new List<DbParameter>();

        public override int Count => Items.Count;
        public override object SyncRoot => Items;
        public override int Add(object value) { Items.Add((DbParameter)value); return Items.Count - 1; }
        public override void AddRange(Array values) { foreach (var value in values) Add(value); }
        public override void Clear() => Items.Clear();
        public override bool Contains(object value) => Items.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => Items.GetEnumerator();
        public override int IndexOf(object value) => Items.IndexOf((DbParameter)value);
        public override int IndexOf(string parameterName) => Items.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => Items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => Items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => Items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => Items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => Items[index];
        protected override DbParameter GetParameter(string parameterName) => Items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => Items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => Items[IndexOf(parameterName)] = value;
    }
}
