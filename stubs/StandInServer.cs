// Stand-in for SQL Server: in-process servers, their logins and the catalogs of their databases.
// Nothing here is a real SQL Server; the catalog grows only through T-SQL run by TSqlEngine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>A server started in-process under a data-source name.</summary>
    public sealed class StandInServer
    {
        private static readonly ConcurrentDictionary<string, StandInServer> Servers = new ConcurrentDictionary<string, StandInServer>(StringComparer.OrdinalIgnoreCase);

        public string Name { get; private set; }
        public string ProductVersion { get; private set; }
        public string ProductLevel { get; set; } = "RTM";
        public string Edition { get; private set; }
        public int EngineEdition { get; private set; }
        public string HostPlatform { get; private set; }
        public bool CaseSensitive { get; private set; }
        public List<LoginEntry> Logins { get; } = new List<LoginEntry>();
        public List<DatabaseEntry> Databases { get; } = new List<DatabaseEntry>();
        internal StringComparer Comparer => CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        internal readonly object Sync = new object();

        /// <summary>Starts (or replaces) a server registered under <paramref name="dataSource"/>.</summary>
        public static StandInServer Start(string dataSource, string adminLogin, string adminPassword,
            string productVersion = "15.0.2000.5", string edition = "Enterprise Edition (64-bit)", int engineEdition = 3,
            string hostPlatform = "Windows", bool caseSensitive = false)
        {
            var server = new StandInServer
            {
                Name = dataSource, ProductVersion = productVersion, Edition = edition, EngineEdition = engineEdition,
                HostPlatform = hostPlatform, CaseSensitive = caseSensitive
            };
            server.Logins.Add(new LoginEntry { Name = adminLogin, Password = adminPassword, Type = "S", Sid = new byte[] { 1 } });
            Servers[dataSource] = server;
            return server;
        }

        public static StandInServer Find(string dataSource)
        {
            return dataSource != null && Servers.TryGetValue(dataSource, out var server) ? server : null;
        }

        /// <summary>
        /// Database names are not checked for duplicates here, where SQL Server raises error 1801.
        /// Ids count up from 5 in creation order. Start creates no databases, so even master exists
        /// only once it is created.
        /// </summary>
        public DatabaseEntry CreateDatabase(string name, int compatibilityLevel = 150, string collation = null, int state = 0)
        {
            lock (Sync)
            {
                var db = new DatabaseEntry(this, name, Databases.Count + 5, compatibilityLevel,
                    collation ?? (CaseSensitive ? "SQL_Latin1_General_CP1_CS_AS" : "SQL_Latin1_General_CP1_CI_AS"), state);
                Databases.Add(db);
                return db;
            }
        }

        public DatabaseEntry FindDatabase(string name) => Databases.FirstOrDefault(d => Comparer.Equals(d.Name, name));

        public LoginEntry FindLogin(string name) => Logins.FirstOrDefault(l => Comparer.Equals(l.Name, name));

        /// <summary>Checks server, login and database the way a connection attempt does.</summary>
        internal static (StandInServer Server, LoginEntry Login) Connect(string dataSource, string user, string password, bool integratedSecurity)
        {
            var server = Find(dataSource);
            if (server == null)
            {
                throw new SqlException(53, "A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections.");
            }
            // With integrated security any caller is let in under the process's user name, while
            // SQL Server requires a Windows login or group that grants access.
            if (integratedSecurity)
            {
                return (server, new LoginEntry { Name = Environment.UserName, Type = "U" });
            }
            var login = server.FindLogin(user);
            if (login == null || login.Type != "S" || login.Password != password)
            {
                throw new SqlException(18456, $"Login failed for user '{user}'.");
            }
            // A login marked MustChange still connects here, while SQL Server refuses it until the
            // password is changed.
            if (login.Disabled)
            {
                throw new SqlException(18470, $"Login failed for user '{user}'. Reason: The account is disabled.");
            }
            return (server, login);
        }
    }

    public sealed class LoginEntry
    {
        public string Name { get; set; }
        public string Password { get; set; }
        /// <summary>S: SQL login, U: Windows login, G: Windows group.</summary>
        public string Type { get; set; }
        public byte[] Sid { get; set; }
        public bool Disabled { get; set; }
        public bool MustChange { get; set; }
    }

    public sealed class DatabaseEntry
    {
        private static readonly (int Id, string Name)[] FixedRoles =
        {
            (16384, "db_owner"), (16385, "db_accessadmin"), (16386, "db_securityadmin"), (16387, "db_ddladmin"),
            (16389, "db_backupoperator"), (16390, "db_datareader"), (16391, "db_datawriter"),
            (16392, "db_denydatareader"), (16393, "db_denydatawriter")
        };

        internal DatabaseEntry(StandInServer server, string name, int id, int compatibilityLevel, string collation, int state)
        {
            Server = server;
            Name = name;
            Id = id;
            CompatibilityLevel = compatibilityLevel;
            Collation = collation;
            State = state;
            Principals.Add(new Principal { Id = 0, Name = "public", Type = "R" });
            Principals.Add(new Principal { Id = 1, Name = "dbo", Type = "S", LoginName = server.Logins[0].Name, Sid = server.Logins[0].Sid, DefaultSchema = "dbo" });
            Principals.Add(new Principal { Id = 2, Name = "guest", Type = "S", DefaultSchema = "guest" });
            Principals.Add(new Principal { Id = 3, Name = "INFORMATION_SCHEMA", Type = "S" });
            Principals.Add(new Principal { Id = 4, Name = "sys", Type = "S" });
            foreach (var role in FixedRoles)
            {
                Principals.Add(new Principal { Id = role.Id, Name = role.Name, Type = "R", IsFixedRole = true, Owner = "dbo" });
            }
            // Only these four schemas are created, while a SQL Server database also has a schema
            // for each fixed role, such as db_owner.
            foreach (var schema in new[] { "dbo", "guest", "INFORMATION_SCHEMA", "sys" })
            {
                Objects.Add(new CatalogObject { Id = Objects.Count + 1, Kind = "Schema", Name = schema, Owner = schema == "dbo" ? "dbo" : schema });
            }
        }

        public StandInServer Server { get; }
        public string Name { get; }
        public int Id { get; }
        public int CompatibilityLevel { get; set; }
        public string Collation { get; set; }
        public int State { get; set; }
        public bool CaseSensitive => Collation.Contains("_CS_");
        public List<Principal> Principals { get; } = new List<Principal>();
        public List<CatalogObject> Objects { get; } = new List<CatalogObject>();
        public List<(string Role, string Member)> RoleMembers { get; } = new List<(string, string)>();
        public List<PermissionEntry> Permissions { get; } = new List<PermissionEntry>();
        internal StringComparer Comparer => CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

        /// <summary>Runs one batch of T-SQL as the administrator, as a host's set-up does.</summary>
        public void Execute(string batch) => TSqlEngine.Execute(this, batch);

        public Principal FindPrincipal(string name) => Principals.FirstOrDefault(p => Comparer.Equals(p.Name, name));

        public CatalogObject FindSchema(string name) => Objects.FirstOrDefault(o => o.Kind == "Schema" && Comparer.Equals(o.Name, name));

        /// <summary>A schema-scoped object by schema and name, of any kind unless one is given.</summary>
        public CatalogObject FindObject(string schema, string name, string kind = null) => Objects.FirstOrDefault(o =>
            o.Kind != "Schema" && o.Schema != null && (kind == null || o.Kind == kind) && Comparer.Equals(o.Schema, schema) && Comparer.Equals(o.Name, name));
    }

    /// <summary>A database principal. Type: S, U, G, E, X (users), R (role), A (application role).</summary>
    public sealed class Principal
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string LoginName { get; set; }
        public byte[] Sid { get; set; }
        public string DefaultSchema { get; set; }
        public string Owner { get; set; }
        public bool IsFixedRole { get; set; }
        public bool IsUser => "SUGEX".Contains(Type);

        public string TypeDesc
        {
            get
            {
                switch (Type)
                {
                    case "S": return "SQL_USER";
                    case "U": return "WINDOWS_USER";
                    case "G": return "WINDOWS_GROUP";
                    case "E": return "EXTERNAL_USER";
                    case "X": return "EXTERNAL_GROUP";
                    case "A": return "APPLICATION_ROLE";
                    default: return "DATABASE_ROLE";
                }
            }
        }
    }

    /// <summary>A schema or a schema-scoped object, keeping the statement that created it.</summary>
    public sealed class CatalogObject
    {
        public int Id { get; set; }
        /// <summary>The URN type name: Schema, Table, View, StoredProcedure, UserDefinedFunction, ...</summary>
        public string Kind { get; set; }
        /// <summary>The sys.objects type code: U, V, P, FN, IF or TF.</summary>
        public string TypeCode { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        /// <summary>The owning principal; null while the object is owned by its schema.</summary>
        public string Owner { get; set; }
        public bool Encrypted { get; set; }
        public List<(string Schema, string Name)> References { get; } = new List<(string, string)>();
        public List<(string Name, string Definition)> Columns { get; } = new List<(string, string)>();
        public List<IndexEntry> Indexes { get; } = new List<IndexEntry>();
        public List<ForeignKey> ForeignKeys { get; } = new List<ForeignKey>();
    }

    public sealed class IndexEntry
    {
        public string Name { get; set; }
        public bool Unique { get; set; }
        public bool Clustered { get; set; }
        /// <summary>PRIMARY KEY or UNIQUE constraint, scripted inside CREATE TABLE.</summary>
        public string Constraint { get; set; }
        public List<string> Columns { get; } = new List<string>();
    }

    public sealed class ForeignKey
    {
        public string Name { get; set; }
        public List<string> Columns { get; } = new List<string>();
        public string ReferencedSchema { get; set; }
        public string ReferencedName { get; set; }
        public List<string> ReferencedColumns { get; } = new List<string>();
    }

    /// <summary>A GRANT or DENY. State: G, W (with grant option), D. Class: DATABASE, OBJECT, SCHEMA, ROLE, ...</summary>
    public sealed class PermissionEntry
    {
        public string State { get; set; }
        public string Permission { get; set; }
        public string Class { get; set; }
        public string ObjectSchema { get; set; }
        public string ObjectName { get; set; }
        public string Column { get; set; }
        public string Grantee { get; set; }
        public string Grantor { get; set; }
    }
}
