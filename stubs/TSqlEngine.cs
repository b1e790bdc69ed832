// Stand-in for SQL Server's T-SQL processing: runs the DDL, security statements and SELECTs that a
// set-up file, a generated script and the migration library send. It is not a SQL Server.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal sealed class Tok
    {
        public char Kind; // W word, I quoted identifier, S string, N number, P punctuation
        public string Text;
        public string Value;
        public int Start;
        public int End;
    }

    internal static class TSqlEngine
    {
        private static readonly string[] ReferenceKeywords = { "FROM", "JOIN", "EXEC", "EXECUTE", "REFERENCES", "UPDATE", "INTO", "APPLY" };

        internal static List<Tok> Tokenize(string sql)
        {
            var tokens = new List<Tok>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int depth = 0;
                    do
                    {
                        if (i + 1 < sql.Length && sql[i] == '/' && sql[i + 1] == '*') { depth++; i += 2; }
                        else if (i + 1 < sql.Length && sql[i] == '*' && sql[i + 1] == '/') { depth--; i += 2; }
                        else i++;
                    } while (depth > 0 && i < sql.Length);
                    continue;
                }
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    i += c == '\'' ? 1 : 2;
                    var value = new System.Text.StringBuilder();
                    while (i < sql.Length && !(sql[i] == '\'' && (i + 1 >= sql.Length || sql[i + 1] != '\'')))
                    {
                        value.Append(sql[i]);
                        i += sql[i] == '\'' ? 2 : 1;
                    }
                    if (i >= sql.Length) throw Error(105, $"Unclosed quotation mark after the character string '{value}'.");
                    i++;
                    tokens.Add(new Tok { Kind = 'S', Value = value.ToString(), Start = start, End = i, Text = sql.Substring(start, i - start) });
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    i++;
                    var value = new System.Text.StringBuilder();
                    while (i < sql.Length && !(sql[i] == close && (i + 1 >= sql.Length || sql[i + 1] != close)))
                    {
                        value.Append(sql[i]);
                        i += sql[i] == close ? 2 : 1;
                    }
                    if (i >= sql.Length) throw Error(105, $"Unclosed quotation mark after the character string '{value}'.");
                    i++;
                    tokens.Add(new Tok { Kind = 'I', Value = value.ToString(), Start = start, End = i, Text = sql.Substring(start, i - start) });
                    continue;
                }
                if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
                {
                    bool number = char.IsDigit(c);
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$' || (number && sql[i] == '.'))) i++;
                    string text = sql.Substring(start, i - start);
                    tokens.Add(new Tok { Kind = number ? 'N' : 'W', Text = text, Value = text, Start = start, End = i });
                    continue;
                }
                i += c == ':' && i + 1 < sql.Length && sql[i + 1] == ':' ? 2 : 1;
                string punct = sql.Substring(start, i - start);
                tokens.Add(new Tok { Kind = 'P', Text = punct, Value = punct, Start = start, End = i });
            }
            return tokens;
        }

        internal static SqlException Error(int number, string message) => new SqlException(number, message);

        /// <summary>Runs one batch (one statement) against the database.</summary>
        internal static void Execute(DatabaseEntry db, string batch)
        {
            // Only one statement per batch is handled here, unlike SQL Server. Text after the
            // first statement is rejected by some statements and ignored by others.
            var p = new Parser(batch, Tokenize(batch));
            if (p.AtEnd)
            {
                return;
            }
            lock (db.Server.Sync)
            {
                if (p.Accept("CREATE")) Create(db, p);
                else if (p.Accept("ALTER")) Alter(db, p);
                else if (p.Is("GRANT") || p.Is("DENY")) GrantOrDeny(db, p);
                else if (p.Is("SELECT")) Query(db, batch, new Dictionary<string, object>());
                else throw p.Syntax();
            }
        }

        private static void Create(DatabaseEntry db, Parser p)
        {
            int start = p.Tokens[0].Start;
            if (p.Is("UNIQUE") || p.Is("CLUSTERED") || p.Is("NONCLUSTERED") || p.Is("INDEX")) { CreateIndex(db, p); return; }
            if (p.Accept("SCHEMA"))
            {
                string name = p.Name();
                if (db.FindSchema(name) != null) throw Error(2714, $"There is already an object named '{name}' in the database.");
                string owner = p.Accept("AUTHORIZATION") ? RequirePrincipal(db, p.Name()).Name : "dbo";
                db.Objects.Add(new CatalogObject { Id = NextId(db), Kind = "Schema", Name = name, Owner = owner, Text = p.Text(start) });
                return;
            }
            if (p.Accept("TABLE")) { CreateTable(db, p, start); return; }
            if (p.Accept("LOGIN")) { CreateLogin(db, p); return; }
            if (p.Accept("USER")) { CreateUser(db, p); return; }
            if (p.Accept("ROLE"))
            {
                string name = p.Name();
                RequireNewPrincipal(db, name);
                string owner = p.Accept("AUTHORIZATION") ? RequirePrincipal(db, p.Name()).Name : "dbo";
                db.Principals.Add(new Principal { Id = NextPrincipalId(db), Name = name, Type = "R", Owner = owner });
                return;
            }
            if (p.Accept("APPLICATION"))
            {
                p.Expect("ROLE");
                string name = p.Name();
                RequireNewPrincipal(db, name);
                var options = p.Accept("WITH") ? p.Options() : new Dictionary<string, Tok>(StringComparer.OrdinalIgnoreCase);
                if (!options.ContainsKey("PASSWORD")) throw p.Syntax();
                db.Principals.Add(new Principal
                {
                    Id = NextPrincipalId(db), Name = name, Type = "A", Owner = "dbo",
                    DefaultSchema = options.TryGetValue("DEFAULT_SCHEMA", out var schema) ? schema.Value : "dbo"
                });
                return;
            }
            // Any CREATE not matched above must be a view, procedure or function here. Sequences,
            // synonyms, types and triggers, which SQL Server also creates, end in error 102.
            CreateModule(db, p, start);
        }

        private static void CreateModule(DatabaseEntry db, Parser p, int start)
        {
            string kind, code;
            if (p.Accept("VIEW")) { kind = "View"; code = "V"; }
            else if (p.Accept("PROCEDURE") || p.Accept("PROC")) { kind = "StoredProcedure"; code = "P"; }
            else if (p.Accept("FUNCTION")) { kind = "UserDefinedFunction"; code = "FN"; }
            else throw p.Syntax();

            var obj = NewSchemaObject(db, p, kind, code);
            int body = p.Tokens.FindIndex(p.Position, t => Is(t, "AS"));
            if (body < 0) throw Error(102, "Incorrect syntax near the end of the batch.");
            obj.Encrypted = p.Tokens.Skip(p.Position).Take(body - p.Position).Any(t => Is(t, "ENCRYPTION"));
            if (kind == "UserDefinedFunction")
            {
                int returns = p.Tokens.FindIndex(p.Position, t => Is(t, "RETURNS"));
                var returned = returns >= 0 && returns + 1 < p.Tokens.Count ? p.Tokens[returns + 1] : null;
                obj.TypeCode = returned == null ? "FN" : Is(returned, "TABLE") ? "IF" : returned.Text.StartsWith("@") ? "TF" : "FN";
            }
            // The module body is neither parsed nor bound, so a view over a missing table is
            // accepted here, where SQL Server fails with error 208. Referenced names are only
            // recorded.
            CollectReferences(obj, p.Tokens, body + 1);
            obj.Text = p.Text(start);
            db.Objects.Add(obj);
        }

        /// <summary>Reads the [schema.]name of a new object, whose schema must exist and name must be free.</summary>
        private static CatalogObject NewSchemaObject(DatabaseEntry db, Parser p, string kind, string code)
        {
            var name = p.MultiName();
            var obj = new CatalogObject { Id = NextId(db), Kind = kind, TypeCode = code, Name = name.Last(), Schema = name.Count > 1 ? name[name.Count - 2] : "dbo" };
            if (db.FindSchema(obj.Schema) == null) throw Error(2760, $"The specified schema name \"{obj.Schema}\" either does not exist or you do not have permission to use it.");
            if (db.FindObject(obj.Schema, obj.Name) != null) throw Error(2714, $"There is already an object named '{obj.Name}' in the database.");
            return obj;
        }

        /// <summary>Records the names a module's text reads or calls, for dependency order.</summary>
        private static void CollectReferences(CatalogObject obj, List<Tok> tokens, int from)
        {
            for (int k = from; k < tokens.Count; k++)
            {
                bool afterKeyword = ReferenceKeywords.Any(w => Is(tokens[k], w));
                int first = afterKeyword ? k + 1 : k;
                var parts = new List<string>();
                int j = first;
                while (j < tokens.Count && (tokens[j].Kind == 'W' || tokens[j].Kind == 'I'))
                {
                    parts.Add(tokens[j].Value);
                    if (j + 2 < tokens.Count && tokens[j + 1].Text == ".") j += 2; else { j++; break; }
                }
                bool functionCall = !afterKeyword && parts.Count >= 2 && j < tokens.Count && tokens[j].Text == "(";
                if ((afterKeyword || functionCall) && parts.Count > 0 && !parts.Last().StartsWith("@") && !parts.Last().StartsWith("#"))
                {
                    var reference = (parts.Count > 1 ? parts[parts.Count - 2] : "dbo", parts.Last());
                    if (!obj.References.Contains(reference) && !(reference.Item1 == obj.Schema && reference.Item2 == obj.Name))
                    {
                        obj.References.Add(reference);
                    }
                    k = j - 1;
                }
            }
        }

        private static void CreateTable(DatabaseEntry db, Parser p, int start)
        {
            var table = NewSchemaObject(db, p, "Table", "U");
            p.ExpectP("(");
            do
            {
                if (p.Is("CONSTRAINT") || p.Is("PRIMARY") || p.Is("FOREIGN") || p.Is("UNIQUE") || p.Is("CHECK"))
                {
                    AddConstraint(db, table, p, null);
                    continue;
                }
                var column = p.Name();
                int defStart = p.Position;
                while (!p.AtEnd && !(p.IsP(",") || p.IsP(")")) && !p.Is("CONSTRAINT") && !p.Is("PRIMARY") && !p.Is("REFERENCES") && !p.Is("UNIQUE") && !p.Is("FOREIGN"))
                {
                    p.SkipOne();
                }
                // Column data types and options are kept as text without being checked, unlike SQL
                // Server, which rejects an unknown type.
                string definition = p.Position > defStart ? p.Source.Substring(p.Tokens[defStart].Start, p.Tokens[p.Position - 1].End - p.Tokens[defStart].Start) : "";
                table.Columns.Add((column, definition));
                while (!p.AtEnd && !p.IsP(",") && !p.IsP(")"))
                {
                    AddConstraint(db, table, p, column);
                }
            } while (p.AcceptP(","));
            p.ExpectP(")");
            table.Text = p.Text(start);
            db.Objects.Add(table);
        }

        /// <summary>Reads one [CONSTRAINT name] PRIMARY KEY / UNIQUE / FOREIGN KEY / REFERENCES / CHECK clause.</summary>
        private static void AddConstraint(DatabaseEntry db, CatalogObject table, Parser p, string column)
        {
            string name = p.Accept("CONSTRAINT") ? p.Name() : null;
            if (p.Accept("PRIMARY") || p.Is("UNIQUE"))
            {
                bool primary = !p.Accept("UNIQUE");
                if (primary) p.Expect("KEY");
                bool clustered = p.Accept("CLUSTERED") ? true : p.Accept("NONCLUSTERED") ? false : primary && !table.Indexes.Any(i => i.Clustered);
                // An unnamed constraint gets a readable name such as PK_Orders_1 here, while SQL
                // Server generates a name with a hexadecimal suffix.
                var index = new IndexEntry { Name = name ?? $"{(primary ? "PK" : "UQ")}_{table.Name}_{table.Indexes.Count + 1}", Unique = true, Clustered = clustered, Constraint = primary ? "PRIMARY KEY" : "UNIQUE" };
                index.Columns.AddRange(column != null && !p.IsP("(") ? new List<string> { column } : p.ColumnList());
                table.Indexes.Add(index);
            }
            else if (p.Accept("FOREIGN") || p.Is("REFERENCES"))
            {
                if (p.Accept("KEY")) { }
                var fk = new ForeignKey { Name = name ?? $"FK_{table.Name}_{table.ForeignKeys.Count + 1}" };
                fk.Columns.AddRange(column != null && !p.IsP("(") ? new List<string> { column } : p.ColumnList());
                p.Expect("REFERENCES");
                var referenced = p.MultiName();
                fk.ReferencedName = referenced.Last();
                fk.ReferencedSchema = referenced.Count > 1 ? referenced[referenced.Count - 2] : "dbo";
                bool self = db.Comparer.Equals(fk.ReferencedSchema, table.Schema) && db.Comparer.Equals(fk.ReferencedName, table.Name);
                var target = self ? table : db.FindObject(fk.ReferencedSchema, fk.ReferencedName, "Table");
                if (target == null) throw Error(1767, $"Foreign key '{fk.Name}' references invalid table '{fk.ReferencedSchema}.{fk.ReferencedName}'.");
                // Explicit referenced columns are not checked against a primary key or unique
                // constraint of the target, which SQL Server requires.
                fk.ReferencedColumns.AddRange(p.IsP("(") ? p.ColumnList() : target.Indexes.Where(i => i.Constraint == "PRIMARY KEY").SelectMany(i => i.Columns));
                while (p.Accept("ON"))
                {
                    p.SkipOne();
                    p.SkipOne();
                    if (p.Is("ACTION") || p.Is("NULL") || p.Is("DEFAULT")) p.SkipOne();
                }
                // Constraint names are not recorded as schema objects, so a name already used in
                // the schema is accepted here, where SQL Server raises error 2714.
                table.ForeignKeys.Add(fk);
                if (!self) table.References.Add((fk.ReferencedSchema, fk.ReferencedName));
            }
            else if (p.Accept("CHECK") || p.Accept("DEFAULT") || column != null)
            {
                // CHECK and DEFAULT constraints that reach this branch are skipped and not kept,
                // where SQL Server stores them as constraints.
                p.SkipOne();
            }
            else
            {
                throw p.Syntax();
            }
        }

        private static void CreateIndex(DatabaseEntry db, Parser p)
        {
            bool unique = p.Accept("UNIQUE");
            bool clustered = p.Accept("CLUSTERED");
            if (!clustered) p.Accept("NONCLUSTERED");
            p.Expect("INDEX");
            string name = p.Name();
            p.Expect("ON");
            var objectName = p.MultiName();
            string schema = objectName.Count > 1 ? objectName[objectName.Count - 2] : "dbo";
            var target = db.FindObject(schema, objectName.Last());
            if (target == null || (target.Kind != "Table" && target.Kind != "View"))
            {
                throw Error(1088, $"Cannot find the object \"{string.Join(".", objectName)}\" because it does not exist or you do not have permissions.");
            }
            if (target.Indexes.Any(i => db.Comparer.Equals(i.Name, name)))
            {
                throw Error(1913, $"The operation failed because an index or statistics with name '{name}' already exists on table '{target.Schema}.{target.Name}'.");
            }
            if (clustered && target.Indexes.Any(i => i.Clustered))
            {
                throw Error(1902, $"Cannot create more than one clustered index on table '{target.Schema}.{target.Name}'. Drop the existing clustered index '{target.Indexes.First(i => i.Clustered).Name}' before creating another.");
            }
            if (target.Kind == "View" && !target.Indexes.Any() && !(unique && clustered))
            {
                throw Error(1940, $"Cannot create index on view '{target.Schema}.{target.Name}'. It does not have a unique clustered index.");
            }
            var index = new IndexEntry { Name = name, Unique = unique, Clustered = clustered };
            // The indexed columns are not checked against the table's columns, unlike SQL Server.
            index.Columns.AddRange(p.ColumnList());
            target.Indexes.Add(index);
        }

        private static void CreateLogin(DatabaseEntry db, Parser p)
        {
            var server = db.Server;
            string name = p.Name();
            if (server.FindLogin(name) != null) throw Error(15025, $"The server principal '{name}' already exists.");
            var login = new LoginEntry { Name = name, Type = "S" };
            if (p.Accept("FROM"))
            {
                // A Windows login is accepted without looking up the account, which SQL Server
                // does.
                p.Expect("WINDOWS");
                login.Type = "U";
                login.Sid = Guid.NewGuid().ToByteArray();
            }
            else
            {
                p.Expect("WITH");
                var options = p.Options();
                // No password policy is applied to the password, unlike SQL Server with
                // CHECK_POLICY on, its default.
                if (!options.TryGetValue("PASSWORD", out var password)) throw p.Syntax();
                login.Password = password.Value;
                login.MustChange = options.ContainsKey("MUST_CHANGE");
                login.Sid = options.TryGetValue("SID", out var sid) ? Convert.FromHexString(sid.Text.Substring(2)) : Guid.NewGuid().ToByteArray();
                if (server.Logins.Any(l => l.Sid != null && l.Sid.SequenceEqual(login.Sid))) throw Error(15433, "Supplied parameter sid is in use.");
            }
            server.Logins.Add(login);
        }

        private static void CreateUser(DatabaseEntry db, Parser p)
        {
            string name = p.Name();
            RequireNewPrincipal(db, name);
            var user = new Principal { Id = NextPrincipalId(db), Name = name, Type = "S", DefaultSchema = "dbo" };
            string loginName = name;
            if (p.Accept("WITHOUT"))
            {
                p.Expect("LOGIN");
                loginName = null;
                user.Sid = Guid.NewGuid().ToByteArray();
            }
            else if (p.Accept("FROM") || p.Accept("FOR"))
            {
                if (p.Accept("EXTERNAL"))
                {
                    p.Expect("PROVIDER");
                    loginName = null;
                    // Every external user is recorded with type E here, while SQL Server records
                    // an external group as X.
                    user.Type = "E";
                    user.Sid = Guid.NewGuid().ToByteArray();
                }
                else
                {
                    p.Expect("LOGIN");
                    loginName = p.Name();
                }
            }
            if (loginName != null)
            {
                var login = db.Server.FindLogin(loginName);
                if (login == null) throw Error(15007, $"'{loginName}' is not a valid login or you do not have permission.");
                if (db.Principals.Any(u => u.LoginName != null && db.Server.Comparer.Equals(u.LoginName, login.Name)))
                {
                    throw Error(15063, "The login already has an account under a different user name.");
                }
                user.LoginName = login.Name;
                user.Sid = login.Sid;
                user.Type = login.Type;
            }
            if (p.Accept("WITH"))
            {
                var options = p.Options();
                if (options.TryGetValue("DEFAULT_SCHEMA", out var schema)) user.DefaultSchema = schema.Value;
            }
            db.Principals.Add(user);
        }

        private static void Alter(DatabaseEntry db, Parser p)
        {
            if (p.Accept("ROLE"))
            {
                string roleName = p.Name();
                var role = db.FindPrincipal(roleName);
                if (role == null || role.Type != "R") throw Error(15151, $"Cannot alter the role '{roleName}', because it does not exist or you do not have permission.");
                // Only ADD MEMBER is supported. DROP MEMBER and renaming, which SQL Server allows,
                // end in error 102.
                p.Expect("ADD");
                p.Expect("MEMBER");
                string memberName = p.Name();
                var member = db.FindPrincipal(memberName);
                if (member == null) throw Error(15151, $"Cannot add the principal '{memberName}', because it does not exist or you do not have permission.");
                if (!db.RoleMembers.Contains((role.Name, member.Name))) db.RoleMembers.Add((role.Name, member.Name));
            }
            else if (p.Accept("LOGIN"))
            {
                string name = p.Name();
                var login = db.Server.FindLogin(name);
                if (login == null) throw Error(15151, $"Cannot alter the login '{name}', because it does not exist or you do not have permission.");
                // Only DISABLE is supported. ENABLE, a new password and other login options end in
                // error 102 here.
                p.Expect("DISABLE");
                login.Disabled = true;
            }
            else if (p.Accept("AUTHORIZATION"))
            {
                p.Expect("ON");
                var target = Securable(db, p, out string securableClass);
                p.Expect("TO");
                string owner = RequirePrincipal(db, p.Name()).Name;
                // A DATABASE target is found but matches neither branch, so the statement has no
                // effect here, where SQL Server changes the database owner.
                if (target is CatalogObject obj)
                {
                    obj.Owner = owner;
                }
                else if (target is Principal principal)
                {
                    principal.Owner = owner;
                }
            }
            else if (p.Accept("TABLE"))
            {
                AlterTable(db, p);
            }
            else
            {
                throw p.Syntax();
            }
        }

        private static void AlterTable(DatabaseEntry db, Parser p)
        {
            var name = p.MultiName();
            var table = db.FindObject(name.Count > 1 ? name[name.Count - 2] : "dbo", name.Last(), "Table");
            if (table == null) throw Error(4902, $"Cannot find the object \"{string.Join(".", name)}\" because it does not exist or you do not have permissions.");
            if (p.Accept("WITH") && !p.Accept("CHECK")) p.Expect("NOCHECK");
            if (p.Accept("ADD"))
            {
                AddConstraint(db, table, p, null);
                return;
            }
            // CHECK and NOCHECK CONSTRAINT only verify that the constraint exists. Nothing records
            // whether it is enabled or trusted, as SQL Server does.
            if (!p.Accept("CHECK")) p.Expect("NOCHECK");
            p.Expect("CONSTRAINT");
            string constraint = p.Name();
            if (!db.Comparer.Equals(constraint, "ALL") && !table.ForeignKeys.Any(f => db.Comparer.Equals(f.Name, constraint)))
            {
                throw Error(4917, $"Constraint '{constraint}' does not exist.");
            }
        }

        private static void GrantOrDeny(DatabaseEntry db, Parser p)
        {
            bool deny = p.Accept("DENY");
            if (!deny) p.Expect("GRANT");
            var permissions = new List<string>();
            var words = new List<string>();
            var columns = new List<string>();
            while (!p.AtEnd && !p.Is("ON") && !p.Is("TO"))
            {
                if (p.AcceptP(",")) { permissions.Add(string.Join(" ", words)); words.Clear(); }
                else if (p.IsP("(")) columns.AddRange(p.ColumnList());
                else words.Add(p.Name().ToUpperInvariant());
            }
            permissions.Add(string.Join(" ", words));
            object target = null;
            string securableClass = "DATABASE";
            if (p.Accept("ON"))
            {
                target = Securable(db, p, out securableClass);
                if (p.IsP("(")) columns.AddRange(p.ColumnList());
            }
            p.Expect("TO");
            var grantees = new List<Principal> { RequirePrincipal(db, p.Name()) };
            while (p.AcceptP(",")) grantees.Add(RequirePrincipal(db, p.Name()));
            bool withGrant = false;
            if (!deny && p.Accept("WITH"))
            {
                p.Expect("GRANT");
                p.Expect("OPTION");
                withGrant = true;
            }
            if (deny && p.Accept("CASCADE")) { }
            string grantor = p.Accept("AS") ? RequirePrincipal(db, p.Name()).Name : "dbo";
            if (!p.AtEnd) throw p.Syntax();
            var obj = target as CatalogObject;
            foreach (var grantee in grantees)
            {
                foreach (var permission in permissions.Where(x => x.Length > 0))
                {
                    foreach (var column in columns.Count == 0 ? new List<string> { null } : columns)
                    {
                        var entry = new PermissionEntry
                        {
                            State = deny ? "D" : withGrant ? "W" : "G", Permission = permission, Class = securableClass,
                            ObjectSchema = obj?.Kind == "Schema" ? null : obj?.Schema, ObjectName = obj?.Name ?? (target as Principal)?.Name,
                            Column = column, Grantee = grantee.Name, Grantor = grantor
                        };
                        db.Permissions.RemoveAll(e => e.Permission == entry.Permission && e.Class == entry.Class && e.ObjectSchema == entry.ObjectSchema
                            && e.ObjectName == entry.ObjectName && e.Column == entry.Column && e.Grantee == entry.Grantee);
                        db.Permissions.Add(entry);
                    }
                }
            }
        }

        /// <summary>Reads [class ::] name and finds the securable it names.</summary>
        private static object Securable(DatabaseEntry db, Parser p, out string securableClass)
        {
            securableClass = "OBJECT";
            int scope = p.Tokens.FindIndex(p.Position, t => t.Text == "::");
            if (scope >= 0)
            {
                securableClass = string.Join(" ", p.Tokens.Skip(p.Position).Take(scope - p.Position).Select(t => t.Text.ToUpperInvariant()));
                p.Position = scope + 1;
            }
            var name = p.MultiName();
            object found;
            switch (securableClass)
            {
                case "OBJECT":
                    found = db.FindObject(name.Count > 1 ? name[name.Count - 2] : "dbo", name.Last());
                    break;
                case "SCHEMA":
                    found = db.FindSchema(name.Last());
                    break;
                case "ROLE":
                case "USER":
                case "APPLICATION ROLE":
                    found = db.FindPrincipal(name.Last());
                    break;
                case "DATABASE":
                    found = db.Comparer.Equals(name.Last(), db.Name) ? db : null;
                    break;
                // Only these securable classes are known here. SQL Server also accepts classes
                // such as TYPE, ASSEMBLY and CERTIFICATE.
                default:
                    throw Error(102, $"Incorrect syntax near '{securableClass}'.");
            }
            if (found == null) throw Error(15151, $"Cannot find the object '{name.Last()}', because it does not exist or you do not have permission.");
            return found;
        }

        private static Principal RequirePrincipal(DatabaseEntry db, string name)
        {
            return db.FindPrincipal(name) ?? throw Error(15151, $"Cannot find the user '{name}', because it does not exist or you do not have permission.");
        }

        private static void RequireNewPrincipal(DatabaseEntry db, string name)
        {
            if (db.FindPrincipal(name) != null) throw Error(15023, $"User, group, or role '{name}' already exists in the current database.");
        }

        /// <summary>
        /// Object ids are dense and sequential here, unlike the object ids SQL Server assigns.
        /// </summary>
        private static int NextId(DatabaseEntry db) => db.Objects.Max(o => o.Id) + 1;

        private static int NextPrincipalId(DatabaseEntry db) => db.Principals.Where(x => x.Id < 16384).Max(x => x.Id) + 1;

        private static bool Is(Tok t, string word) => t.Kind == 'W' && string.Equals(t.Text, word, StringComparison.OrdinalIgnoreCase);

        /// <summary>Answers the SELECTs the migration library sends, from the catalog and the command's parameters.</summary>
        internal static DataTable Query(DatabaseEntry db, string text, IDictionary<string, object> parameters)
        {
            bool Has(string s) => text.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
            string Parameter(string name) => parameters.TryGetValue(name, out var v) && v != null && v != DBNull.Value ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
            var server = db.Server;
            lock (server.Sync)
            {
                // Each recognised query is chosen by a catalog view name in its text, and its own
                // column list and filters are ignored. For example, any text naming sys.databases
                // returns at most one row, for the database named by @DbName, with these eleven
                // columns.
                if (Has("sys.databases"))
                {
                    var table = Table("database_name", "database_id", "database_compatibility_level", "database_collation", "server_name", "instance_version",
                        "instance_edition", "instance_level", "engine_edition", "host_platform", "database_state");
                    var found = server.FindDatabase(Parameter("DbName"));
                    if (found != null)
                    {
                        table.Rows.Add(found.Name, found.Id, found.CompatibilityLevel, found.Collation, server.Name, server.ProductVersion,
                            server.Edition, server.ProductLevel, server.EngineEdition, server.HostPlatform, (byte)found.State);
                    }
                    return table;
                }
                if (Has("sys.database_role_members"))
                {
                    var table = Table("RoleName");
                    string member = Parameter("principal_name");
                    // Only fixed database roles are returned, whatever the query text filters on.
                    foreach (var role in db.RoleMembers.Where(m => db.Comparer.Equals(m.Member, member)).Select(m => db.FindPrincipal(m.Role))
                        .Where(r => r != null && r.IsFixedRole).Select(r => r.Name).OrderBy(n => n, StringComparer.Ordinal))
                    {
                        table.Rows.Add(role);
                    }
                    return table;
                }
                if (Has("sys.index_columns"))
                {
                    var table = Table("column_name");
                    var found = db.FindObject(Parameter("SchemaName"), Parameter("TableName"), "Table");
                    foreach (var column in found?.Indexes.FirstOrDefault(i => i.Clustered)?.Columns ?? new List<string>())
                    {
                        table.Rows.Add(column);
                    }
                    return table;
                }
                if (Has("sys.objects") && Has("sys.database_principals"))
                {
                    return ObjectList(db, text, Parameter("DatabaseName"));
                }
                if (Has("sys.database_principals") && Has("EXTERNAL_USER"))
                {
                    var table = Table("name");
                    foreach (var principal in db.Principals.Where(x => x.Type == "E" || x.Type == "X")) table.Rows.Add(principal.Name);
                    return table;
                }
            }
            // Any SELECT not recognised above fails with error 208, naming the first sys. view in
            // its text, where SQL Server would run it.
            var unknown = Regex.Match(text, @"sys\.\w+", RegexOptions.IgnoreCase);
            throw Error(208, $"Invalid object name '{(unknown.Success ? unknown.Value : text.Trim())}'.");
        }

        /// <summary>
        /// The user objects of a database as (server_name, object_name, schema_name, object_type), where
        /// object_type is the number the query's CASE gives the object's type code.
        /// </summary>
        private static DataTable ObjectList(DatabaseEntry db, string text, string databaseName)
        {
            // Type codes are mapped to numbers read from the query's CASE text. With WHEN 'U' THEN
            // 1 and WHEN 'V' THEN 2, a table row gets 1 and a view 2, and any code without a WHEN
            // gets DBNull.
            var numbers = Regex.Matches(text, @"WHEN\s+'(\w+)'\s+THEN\s+(\d+)", RegexOptions.IgnoreCase)
                .Cast<Match>().GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => (object)int.Parse(g.First().Groups[2].Value), StringComparer.OrdinalIgnoreCase);
            var table = Table("server_name", "object_name", "schema_name", "object_type");
            if (!db.Comparer.Equals(db.Name, databaseName))
            {
                return table;
            }
            var rows = new List<(string Name, string Schema, string Code)>();
            foreach (var obj in db.Objects)
            {
                if (obj.Kind == "Schema")
                {
                    if (obj.Id > 4) rows.Add((obj.Name, null, "SCHEMA"));
                }
                else rows.Add((obj.Name, obj.Schema, obj.TypeCode));
            }
            rows.AddRange(db.Principals.Where(x => x.Id > 4 && !x.IsFixedRole).Select(x => (x.Name, (string)null, x.TypeDesc)));
            foreach (var row in rows)
            {
                table.Rows.Add(db.Server.Name, row.Name, (object)row.Schema ?? DBNull.Value, numbers.TryGetValue(row.Code, out var number) ? number : DBNull.Value);
            }
            return table;
        }

        private static DataTable Table(params string[] columns)
        {
            var table = new DataTable();
            foreach (var column in columns) table.Columns.Add(column, typeof(object));
            return table;
        }
    }

    /// <summary>A cursor over the tokens of one statement.</summary>
    internal sealed class Parser
    {
        public Parser(string source, List<Tok> tokens)
        {
            Source = source;
            Tokens = tokens;
            if (tokens.Count > 0 && tokens[tokens.Count - 1].Text == ";") tokens.RemoveAt(tokens.Count - 1);
        }

        public string Source { get; }
        public List<Tok> Tokens { get; }
        public int Position { get; set; }
        public bool AtEnd => Position >= Tokens.Count;
        private Tok Peek => AtEnd ? null : Tokens[Position];

        public bool Is(string word) => !AtEnd && Peek.Kind == 'W' && string.Equals(Peek.Text, word, StringComparison.OrdinalIgnoreCase);
        public bool IsP(string punct) => !AtEnd && Peek.Kind == 'P' && Peek.Text == punct;

        public bool Accept(string word)
        {
            if (!Is(word)) return false;
            Position++;
            return true;
        }

        public bool AcceptP(string punct)
        {
            if (!IsP(punct)) return false;
            Position++;
            return true;
        }

        public void Expect(string word)
        {
            if (!Accept(word)) throw Syntax();
        }

        public void ExpectP(string punct)
        {
            if (!AcceptP(punct)) throw Syntax();
        }

        public SqlException Syntax() => AtEnd
            ? TSqlEngine.Error(102, "Incorrect syntax near the end of the batch.")
            : TSqlEngine.Error(102, $"Incorrect syntax near '{Peek.Text}'.");

        public string Name()
        {
            if (AtEnd || (Peek.Kind != 'W' && Peek.Kind != 'I')) throw Syntax();
            return Tokens[Position++].Value;
        }

        public List<string> MultiName()
        {
            var parts = new List<string> { Name() };
            while (AcceptP(".")) parts.Add(Name());
            return parts;
        }

        /// <summary>Skips one token, or a whole parenthesised group.</summary>
        public void SkipOne()
        {
            if (AtEnd) throw Syntax();
            if (!IsP("("))
            {
                Position++;
                return;
            }
            int depth = 0;
            do
            {
                if (IsP("(")) depth++;
                else if (IsP(")")) depth--;
                Position++;
            } while (depth > 0 && !AtEnd);
        }

        /// <summary>Reads ( name [ASC|DESC], ... ).</summary>
        public List<string> ColumnList()
        {
            var columns = new List<string>();
            ExpectP("(");
            do
            {
                columns.Add(Name());
                if (!Accept("ASC")) Accept("DESC");
            } while (AcceptP(","));
            ExpectP(")");
            return columns;
        }

        /// <summary>Reads KEY = value [, ...] and bare words such as MUST_CHANGE.</summary>
        public Dictionary<string, Tok> Options()
        {
            var options = new Dictionary<string, Tok>(StringComparer.OrdinalIgnoreCase);
            do
            {
                string key = Name();
                options[key] = AcceptP("=") ? Tokens[Position++] : null;
                if (Is("MUST_CHANGE")) options[Tokens[Position++].Text] = null;
            } while (AcceptP(",") && !AtEnd);
            return options;
        }

        /// <summary>The statement's text from <paramref name="start"/> to its end.</summary>
        public string Text(int start) => Source.Substring(start, Tokens[Tokens.Count - 1].End - start).Trim();
    }
}
