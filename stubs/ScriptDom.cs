// Stand-in for the T-SQL ScriptDom members the migration library calls: the security statements
// it builds and a generator that writes them as T-SQL. It is not the real ScriptDom library.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.TransactSql.ScriptDom
{
    public enum PrincipalType { Identifier, Public, Null }

    public enum SecurityObjectKind
    {
        NotSpecified, ApplicationRole, Assembly, AsymmetricKey, Certificate, Contract, Database, Endpoint, FullTextCatalog, Login,
        MessageType, Object, RemoteServiceBinding, Role, Route, Schema, Service, SymmetricKey, Type, XmlSchemaCollection, Server,
        FullTextStopList, SearchPropertyList, AvailabilityGroup, ServerRole, User
    }

    public abstract class TSqlFragment
    {
    }

    public abstract class TSqlStatement : TSqlFragment
    {
    }

    public class Identifier : TSqlFragment
    {
        public string Value { get; set; }
    }

    public class MultiPartIdentifier : TSqlFragment
    {
        public IList<Identifier> Identifiers { get; } = new List<Identifier>();
    }

    public class SecurityTargetObjectName : TSqlFragment
    {
        public MultiPartIdentifier MultiPartIdentifier { get; set; }
    }

    public class SecurityTargetObject : TSqlFragment
    {
        public SecurityObjectKind ObjectKind { get; set; }
        public SecurityTargetObjectName ObjectName { get; set; }
        public IList<Identifier> Columns { get; } = new List<Identifier>();
    }

    public class Permission : TSqlFragment
    {
        public IList<Identifier> Identifiers { get; } = new List<Identifier>();
    }

    public class SecurityPrincipal : TSqlFragment
    {
        public PrincipalType PrincipalType { get; set; }
        public Identifier Identifier { get; set; }
    }

    public abstract class SecurityStatement : TSqlStatement
    {
        public IList<Permission> Permissions { get; } = new List<Permission>();
        public SecurityTargetObject SecurityTargetObject { get; set; }
        public IList<SecurityPrincipal> Principals { get; } = new List<SecurityPrincipal>();
        public Identifier AsClause { get; set; }
    }

    public class GrantStatement : SecurityStatement
    {
        public bool WithGrantOption { get; set; }
    }

    public class DenyStatement : SecurityStatement
    {
    }

    public class AlterAuthorizationStatement : TSqlStatement
    {
        public SecurityTargetObject SecurityTargetObject { get; set; }
        public Identifier PrincipalName { get; set; }
    }

    public abstract class SqlScriptGenerator
    {
        /// <summary>Writes the statement as T-SQL; identifier values are written as they are.</summary>
        public void GenerateScript(TSqlFragment scriptFragment, out string script)
        {
            var text = new StringBuilder();
            // This stub writes only ALTER AUTHORIZATION, GRANT and DENY. Any other fragment comes
            // out as a lone semicolon, whereas ScriptDom's generator scripts every fragment type.
            if (scriptFragment is AlterAuthorizationStatement authorization)
            {
                text.Append("ALTER AUTHORIZATION ON ").Append(Target(authorization.SecurityTargetObject)).Append(" TO ").Append(authorization.PrincipalName.Value);
            }
            else if (scriptFragment is SecurityStatement security)
            {
                text.Append(security is DenyStatement ? "DENY " : "GRANT ");
                text.Append(string.Join(", ", security.Permissions.Select(p => string.Join(" ", p.Identifiers.Select(i => i.Value)))));
                if (security.SecurityTargetObject != null)
                {
                    text.Append(" ON ").Append(Target(security.SecurityTargetObject));
                    if (security.SecurityTargetObject.Columns.Any())
                    {
                        text.Append(" (").Append(string.Join(", ", security.SecurityTargetObject.Columns.Select(c => c.Value))).Append(')');
                    }
                }
                text.Append(" TO ").Append(string.Join(", ", security.Principals.Select(p => p.PrincipalType == PrincipalType.Public ? "PUBLIC" : p.Identifier.Value)));
                if (security is GrantStatement grant && grant.WithGrantOption)
                {
                    text.Append(" WITH GRANT OPTION");
                }
                if (security.AsClause != null)
                {
                    text.Append(" AS ").Append(security.AsClause.Value);
                }
            }
            text.Append(';');
            script = text.ToString();
        }

        private static string Target(SecurityTargetObject target)
        {
            string name = string.Join(".", target.ObjectName.MultiPartIdentifier.Identifiers.Select(i => i.Value));
            if (target.ObjectKind == SecurityObjectKind.NotSpecified)
            {
                return name;
            }
            string kind = target.ObjectKind == SecurityObjectKind.FullTextCatalog ? "FULLTEXT CATALOG"
                : Regex.Replace(target.ObjectKind.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToUpperInvariant();
            return kind + "::" + name;
        }
    }

    /// <summary>
    /// In ScriptDom each generator class sets the T-SQL version it writes for. This stub's class
    /// adds nothing and writes exactly as the base does.
    /// </summary>
    public class Sql100ScriptGenerator : SqlScriptGenerator
    {
    }
}
