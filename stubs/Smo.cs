// Stand-in for the SQL Server Management Objects (SMO) members the migration library calls: a
// Server over an in-process stand-in server, its databases, principals, objects and permissions.
// It is not the real SMO library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using SqlServerStandIn;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum LoginType { WindowsUser = 0, WindowsGroup = 1, SqlLogin = 2, Certificate = 3, AsymmetricKey = 4, ExternalUser = 5, ExternalGroup = 6 }

    public enum UserType { SqlLogin = 0, Certificate = 1, AsymmetricKey = 2, NoLogin = 3, External = 4 }

    [Flags]
    public enum LoginCreateOptions { None = 0, IsHashed = 1, MustChange = 2 }

    public enum SqlServerVersion { Version100, Version110, Version120, Version130, Version140, Version150, Version160 }

    public enum CompatibilityLevel { Version80 = 80, Version90 = 90, Version100 = 100, Version110 = 110, Version120 = 120, Version130 = 130, Version140 = 140, Version150 = 150, Version160 = 160 }

    public enum PermissionState { Deny = 68, Grant = 71, Revoke = 82, GrantWithGrant = 87 }

    public enum PrincipalType { None, Login, ServerRole, User, DatabaseRole, ApplicationRole }

    public enum ObjectClass
    {
        Database, ObjectOrColumn, Schema, User, DatabaseRole, ApplicationRole, SqlAssembly, UserDefinedType, SecurityExpression,
        XmlNamespace, MessageType, ServiceContract, Service, RemoteServiceBinding, ServiceRoute, FullTextCatalog, SymmetricKey,
        Server, Login, ServerPrincipal, ServerRole, Endpoint, FullTextStopList, SearchPropertyList, Certificate, AsymmetricKey,
        AvailabilityGroup, ExternalDataSource, ExternalFileFormat
    }

    public sealed class Property
    {
        internal Property(object value) => Value = value;
        public object Value { get; }
    }

    public sealed class PropertyCollection
    {
        private readonly Dictionary<string, object> _values;
        internal PropertyCollection(Dictionary<string, object> values) => _values = values;
        /// <summary>
        /// An unknown property name throws ArgumentException here, while SMO throws its own
        /// UnknownPropertyException; each read also wraps the stored value in a new Property.
        /// </summary>
        public Property this[string name] => _values.TryGetValue(name, out var value) ? new Property(value) : throw new ArgumentException($"Unknown property {name}.");
    }

    /// <summary>A name-indexed collection; the indexer gives null for a missing name, as SMO's does.</summary>
    public sealed class SmoCollection<T> : IEnumerable<T> where T : SqlSmoObject
    {
        private readonly List<T> _items;
        private readonly StringComparer _comparer;

        internal SmoCollection(IEnumerable<T> items, StringComparer comparer)
        {
            _items = items.ToList();
            _comparer = comparer;
        }

        public T this[string name] => _items.FirstOrDefault(i => _comparer.Equals(i.Name, name));
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SqlSmoObject
    {
        private static readonly Dictionary<string, Type> UrnTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "Table", typeof(Table) }, { "View", typeof(View) }, { "StoredProcedure", typeof(StoredProcedure) },
            { "UserDefinedFunction", typeof(UserDefinedFunction) }, { "Synonym", typeof(Synonym) }, { "Sequence", typeof(Sequence) },
            { "UserDefinedDataType", typeof(UserDefinedDataType) }, { "UserDefinedTableType", typeof(UserDefinedTableType) },
            { "UserDefinedType", typeof(UserDefinedType) }, { "UserDefinedAggregate", typeof(UserDefinedAggregate) },
            { "XmlSchemaCollection", typeof(XmlSchemaCollection) }, { "SqlAssembly", typeof(SqlAssembly) }, { "Default", typeof(Default) },
            { "Rule", typeof(Rule) }, { "PlanGuide", typeof(PlanGuide) }, { "FullTextCatalog", typeof(FullTextCatalog) },
            { "DdlTrigger", typeof(DatabaseDdlTrigger) }, { "Schema", typeof(Schema) }, { "User", typeof(User) },
            { "Role", typeof(DatabaseRole) }, { "ApplicationRole", typeof(ApplicationRole) }, { "Index", typeof(Index) },
            { "Database", typeof(Database) }, { "Server", typeof(Server) }
        };

        internal string ObjectName;
        internal Dictionary<string, object> PropertyValues { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public virtual string Name => ObjectName;
        public Urn Urn { get; internal set; }
        public PropertyCollection Properties => new PropertyCollection(PropertyValues);
        /// <summary>
        /// This is true only when a value was stored for this object, such as Owner set by Wrap,
        /// whereas SMO answers from the property metadata of the object's type and server version,
        /// whether or not a value has been loaded.
        /// </summary>
        public bool IsSupportedProperty(string propertyName) => PropertyValues.ContainsKey(propertyName);

        public static Type GetTypeFromUrnSkeleton(Urn urn)
        {
            return UrnTypes.TryGetValue(urn.Type, out var type) ? type : throw new ArgumentException($"Unknown URN type {urn.Type}.");
        }

        /// <summary>Wraps a catalog object in the SMO class its URN type names.</summary>
        internal static ScriptSchemaObjectBase Wrap(Database database, CatalogObject entry)
        {
            var wrapper = (ScriptSchemaObjectBase)Activator.CreateInstance(UrnTypes[entry.Kind], true);
            wrapper.Database = database;
            wrapper.Entry = entry;
            wrapper.ObjectName = entry.Name;
            wrapper.Urn = new Urn(database.Urn + "/" + Urn.Segment(entry.Kind, entry.Name, entry.Schema));
            if (entry.Kind == "Schema")
            {
                wrapper.PropertyValues["Owner"] = entry.Owner;
            }
            else if (entry.Schema != null)
            {
                wrapper.PropertyValues["Owner"] = entry.Owner ?? database.Entry.FindSchema(entry.Schema)?.Owner;
                wrapper.PropertyValues["IsSchemaOwned"] = entry.Owner == null;
            }
            return wrapper;
        }
    }

    /// <summary>Base of the catalog-object classes (tables, views, modules, schemas, ...).</summary>
    public abstract class ScriptSchemaObjectBase : SqlSmoObject
    {
        internal Database Database;
        internal CatalogObject Entry;
        public string Schema => Entry.Schema;
    }

    /// <summary>
    /// Table exposes no Indexes collection, unlike SMO's Table, so in Database.Find an Index URN
    /// resolves only when its parent is a View.
    /// </summary>
    public class Table : ScriptSchemaObjectBase { internal Table() { } }
    public class StoredProcedure : ScriptSchemaObjectBase { internal StoredProcedure() { } }
    public class UserDefinedFunction : ScriptSchemaObjectBase { internal UserDefinedFunction() { } }
    public class Synonym : ScriptSchemaObjectBase { internal Synonym() { } }
    public class Sequence : ScriptSchemaObjectBase { internal Sequence() { } }
    public class UserDefinedDataType : ScriptSchemaObjectBase { internal UserDefinedDataType() { } }
    public class UserDefinedTableType : ScriptSchemaObjectBase { internal UserDefinedTableType() { } }
    public class UserDefinedType : ScriptSchemaObjectBase { internal UserDefinedType() { } }
    public class UserDefinedAggregate : ScriptSchemaObjectBase { internal UserDefinedAggregate() { } }
    public class XmlSchemaCollection : ScriptSchemaObjectBase { internal XmlSchemaCollection() { } }
    public class SqlAssembly : ScriptSchemaObjectBase { internal SqlAssembly() { } }
    public class Default : ScriptSchemaObjectBase { internal Default() { } }
    public class Rule : ScriptSchemaObjectBase { internal Rule() { } }
    public class PlanGuide : ScriptSchemaObjectBase { internal PlanGuide() { } }
    public class FullTextCatalog : ScriptSchemaObjectBase { internal FullTextCatalog() { } }
    public class DatabaseDdlTrigger : ScriptSchemaObjectBase { internal DatabaseDdlTrigger() { } }
    public class Schema : ScriptSchemaObjectBase { internal Schema() { } }
    public class PartitionScheme : ScriptSchemaObjectBase { internal PartitionScheme() { } }
    public class PartitionFunction : ScriptSchemaObjectBase { internal PartitionFunction() { } }
    public class ExtendedStoredProcedure : ScriptSchemaObjectBase { internal ExtendedStoredProcedure() { } }

    public class View : ScriptSchemaObjectBase
    {
        internal View() { }
        public bool HasIndex => Entry.Indexes.Any();
        public SmoCollection<Index> Indexes => new SmoCollection<Index>(Entry.Indexes.Select(i => new Index(this, i)), Database.Entry.Comparer);
    }

    public class Index : SqlSmoObject
    {
        internal Index(ScriptSchemaObjectBase parent, IndexEntry entry)
        {
            Parent = parent;
            Entry = entry;
            ObjectName = entry.Name;
            Urn = new Urn(parent.Urn + "/" + Urn.Segment("Index", entry.Name));
        }

        internal IndexEntry Entry { get; }
        public ScriptSchemaObjectBase Parent { get; }
    }

    public class User : SqlSmoObject
    {
        internal User(Principal entry)
        {
            ObjectName = entry.Name;
            Login = entry.LoginName ?? string.Empty;
            Sid = entry.Sid;
            DefaultSchema = entry.DefaultSchema;
            LoginType = entry.Type == "U" ? LoginType.WindowsUser : entry.Type == "G" ? LoginType.WindowsGroup
                : entry.Type == "E" ? LoginType.ExternalUser : entry.Type == "X" ? LoginType.ExternalGroup : LoginType.SqlLogin;
            UserType = entry.Type == "E" || entry.Type == "X" ? UserType.External : entry.Type == "S" && entry.LoginName == null ? UserType.NoLogin : UserType.SqlLogin;
        }

        public string Login { get; }
        public LoginType LoginType { get; }
        public UserType UserType { get; }
        public byte[] Sid { get; }
        public string DefaultSchema { get; }
    }

    public class DatabaseRole : SqlSmoObject
    {
        private readonly DatabaseEntry _database;

        internal DatabaseRole(DatabaseEntry database, Principal entry)
        {
            _database = database;
            ObjectName = entry.Name;
            PropertyValues["Owner"] = entry.Owner;
        }

        public StringCollection EnumMembers()
        {
            var members = new StringCollection();
            members.AddRange(_database.RoleMembers.Where(m => _database.Comparer.Equals(m.Role, Name)).Select(m => m.Member).ToArray());
            return members;
        }
    }

    public class ApplicationRole : SqlSmoObject
    {
        internal ApplicationRole(Principal entry) => ObjectName = entry.Name;
    }

    public class Login : SqlSmoObject
    {
        private readonly Server _server;

        public Login(Server server, string name)
        {
            _server = server;
            ObjectName = name;
        }

        internal Login(Server server, LoginEntry entry) : this(server, entry.Name)
        {
            LoginType = entry.Type == "U" ? LoginType.WindowsUser : entry.Type == "G" ? LoginType.WindowsGroup : LoginType.SqlLogin;
            Sid = entry.Sid;
        }

        public LoginType LoginType { get; set; }
        public byte[] Sid { get; set; }

        /// <summary>Creates the login on its server with CREATE LOGIN, as SMO does.</summary>
        public void Create(string password, LoginCreateOptions options)
        {
            // The IsHashed flag is never read, so the password is always sent as plain text,
            // whereas SMO writes it as a hash with the HASHED option when that flag is set.
            string mustChange = options.HasFlag(LoginCreateOptions.MustChange) ? " MUST_CHANGE, CHECK_EXPIRATION = ON" : string.Empty;
            string sid = Sid == null ? string.Empty : ", SID = 0x" + Convert.ToHexString(Sid);
            Run($"CREATE LOGIN [{Name.Replace("]", "]]")}] WITH PASSWORD = N'{password.Replace("'", "''")}'{mustChange}{sid}");
        }

        public void Disable()
        {
            Run($"ALTER LOGIN [{Name.Replace("]", "]]")}] DISABLE");
        }

        private void Run(string statement) => TSqlEngine.Execute(_server.Host.Databases.First(), statement);
    }

    public class Database : SqlSmoObject
    {
        internal Database(Server parent, DatabaseEntry entry)
        {
            Parent = parent;
            Entry = entry;
            ObjectName = entry.Name;
            Urn = new Urn(Urn.Segment("Server", parent.Name) + "/" + Urn.Segment("Database", entry.Name));
        }

        internal DatabaseEntry Entry { get; }
        public Server Parent { get; }
        public bool CaseSensitive => Entry.CaseSensitive;
        public string Collation => Entry.Collation;
        public CompatibilityLevel CompatibilityLevel => (CompatibilityLevel)Entry.CompatibilityLevel;
        /// <summary>
        /// Each read builds new User wrappers from the principals, so two reads give different
        /// objects, unlike SMO, where a database keeps one collection and the same objects in it.
        /// </summary>
        public SmoCollection<User> Users => new SmoCollection<User>(Entry.Principals.Where(p => p.IsUser).Select(p => new User(p)), Entry.Comparer);
        public SmoCollection<DatabaseRole> Roles => new SmoCollection<DatabaseRole>(Entry.Principals.Where(p => p.Type == "R").Select(p => new DatabaseRole(Entry, p)), Entry.Comparer);
        public SmoCollection<ApplicationRole> ApplicationRoles => new SmoCollection<ApplicationRole>(Entry.Principals.Where(p => p.Type == "A").Select(p => new ApplicationRole(p)), Entry.Comparer);

        /// <summary>The stand-in keeps every object in memory, so there is nothing to fetch ahead.</summary>
        public void PrefetchObjects() { }

        /// <summary>
        /// The objectType argument is ignored, and nothing is loaded, as with the overload above.
        /// </summary>
        public void PrefetchObjects(Type objectType) { }

        public DatabasePermissionInfo[] EnumDatabasePermissions(string granteeName)
        {
            return Permissions(granteeName).Where(p => p.Class == "DATABASE").Select(p => Fill(new DatabasePermissionInfo { PermissionType = new DatabasePermissionSet(p.Permission) }, p)).ToArray();
        }

        public ObjectPermissionInfo[] EnumObjectPermissions(string granteeName)
        {
            return Permissions(granteeName).Where(p => p.Class != "DATABASE").Select(p => Fill(new ObjectPermissionInfo { PermissionType = new ObjectPermissionSet(p.Permission) }, p)).ToArray();
        }

        private IEnumerable<PermissionEntry> Permissions(string granteeName) => Entry.Permissions.Where(p => Entry.Comparer.Equals(p.Grantee, granteeName)).ToList();

        private T Fill<T>(T info, PermissionEntry entry) where T : PermissionInfo
        {
            info.PermissionState = entry.State == "D" ? PermissionState.Deny : entry.State == "W" ? PermissionState.GrantWithGrant : entry.State == "R" ? PermissionState.Revoke : PermissionState.Grant;
            info.Grantee = entry.Grantee;
            info.GranteeType = PrincipalTypeOf(entry.Grantee);
            info.Grantor = entry.Grantor;
            info.GrantorType = PrincipalTypeOf(entry.Grantor);
            info.ObjectSchema = entry.ObjectSchema;
            info.ObjectName = entry.ObjectName ?? Name;
            info.ColumnName = entry.Column;
            info.ObjectClass = entry.Class == "DATABASE" ? ObjectClass.Database : entry.Class == "SCHEMA" ? ObjectClass.Schema
                : entry.Class == "ROLE" ? ObjectClass.DatabaseRole : entry.Class == "USER" ? ObjectClass.User
                : entry.Class == "APPLICATION ROLE" ? ObjectClass.ApplicationRole : ObjectClass.ObjectOrColumn;
            return info;
        }

        private PrincipalType PrincipalTypeOf(string name)
        {
            var principal = Entry.FindPrincipal(name);
            return principal == null ? PrincipalType.None : principal.IsUser ? PrincipalType.User : principal.Type == "A" ? PrincipalType.ApplicationRole : PrincipalType.DatabaseRole;
        }

        /// <summary>Finds the object a URN names inside this database, or throws.</summary>
        internal SqlSmoObject Find(Urn urn)
        {
            string name = urn.GetAttribute("Name");
            string schema = urn.GetAttribute("Schema");
            SqlSmoObject found;
            switch (urn.Type)
            {
                case "Database": found = this; break;
                case "User": found = Users[name]; break;
                case "Role": found = Roles[name]; break;
                case "ApplicationRole": found = ApplicationRoles[name]; break;
                case "Index":
                    var parent = Find(urn.Parent) as View;
                    found = parent?.Indexes[name];
                    break;
                default:
                    var entry = urn.Type == "Schema" ? Entry.FindSchema(name) : Entry.FindObject(schema, name, urn.Type);
                    found = entry == null ? null : Wrap(this, entry);
                    break;
            }
            return found ?? throw new ArgumentException($"The object '{urn}' does not exist on the server.");
        }
    }

    public class Server : SqlSmoObject
    {
        private StandInServer _host;

        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        public ServerConnection ConnectionContext { get; }

        /// <summary>Connects on first use, with the connection's credentials.</summary>
        internal StandInServer Host
        {
            get
            {
                if (_host == null)
                {
                    var connection = ConnectionContext;
                    try
                    {
                        string password = connection.SecurePassword == null ? null : new NetworkCredential(string.Empty, connection.SecurePassword).Password;
                        bool integrated = connection.LoginSecure && connection.Authentication != SqlConnectionInfo.AuthenticationMethod.SqlPassword;
                        _host = StandInServer.Connect(connection.ServerInstance, connection.Login, password, integrated).Server;
                    }
                    catch (SqlException e)
                    {
                        throw new ConnectionFailureException($"Failed to connect to server {connection.ServerInstance}.", e);
                    }
                }
                return _host;
            }
        }

        public override string Name => Host.Name;
        public Version Version => new Version(Host.ProductVersion);
        public int VersionMajor => Version.Major;
        public bool IsCaseSensitive => Host.CaseSensitive;
        /// <summary>
        /// Each read builds new Database and Login wrappers from the host, so two reads give
        /// different objects, unlike SMO, where a server keeps one collection per kind and reuses
        /// its objects.
        /// </summary>
        public SmoCollection<Database> Databases => new SmoCollection<Database>(Host.Databases.Select(d => new Database(this, d)), Host.Comparer);
        public SmoCollection<Login> Logins => new SmoCollection<Login>(Host.Logins.Select(l => new Login(this, l)), Host.Comparer);

        /// <summary>
        /// Only URNs with a Database segment resolve here, and the lookup goes through
        /// Database.Find; a server-level URN, such as one naming a login, throws ArgumentException,
        /// whereas SMO's GetSmoObject also returns server-level objects.
        /// </summary>
        public SqlSmoObject GetSmoObject(Urn urn)
        {
            var database = Databases[urn.GetAttribute("Name", "Database")] ?? throw new ArgumentException($"The database of '{urn}' does not exist on the server.");
            return database.Find(urn);
        }
    }

    public abstract class PermissionInfo
    {
        public PermissionState PermissionState { get; internal set; }
        public string Grantee { get; internal set; }
        public PrincipalType GranteeType { get; internal set; }
        public string Grantor { get; internal set; }
        public PrincipalType GrantorType { get; internal set; }
        public ObjectClass ObjectClass { get; internal set; }
        public string ObjectSchema { get; internal set; }
        public string ObjectName { get; internal set; }
        public string ColumnName { get; internal set; }
    }

    public sealed class DatabasePermissionInfo : PermissionInfo
    {
        public DatabasePermissionSet PermissionType { get; internal set; }
    }

    public sealed class ObjectPermissionInfo : PermissionInfo
    {
        public ObjectPermissionSet PermissionType { get; internal set; }
    }

    /// <summary>A permission's name as T-SQL writes it, e.g. CREATE TABLE.</summary>
    public sealed class DatabasePermissionSet
    {
        private readonly string _name;
        internal DatabasePermissionSet(string name) => _name = name;
        public override string ToString() => _name;
    }

    /// <summary>A permission's name as T-SQL writes it, e.g. SELECT.</summary>
    public sealed class ObjectPermissionSet
    {
        private readonly string _name;
        internal ObjectPermissionSet(string name) => _name = name;
        public override string ToString() => _name;
    }
}
