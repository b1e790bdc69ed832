// Stand-in for the SMO Scripter and its options, events and dependency walk, as the migration
// library calls them: it writes the T-SQL that recreates stand-in catalog objects. It is not SMO.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using SqlServerStandIn;

namespace Microsoft.SqlServer.Management.Smo
{
    public delegate void ScriptingErrorEventHandler(object sender, ScriptingErrorEventArgs e);

    public delegate void ProgressReportEventHandler(object sender, ProgressReportEventArgs e);

    public class ScriptingErrorEventArgs : EventArgs
    {
        internal ScriptingErrorEventArgs(Exception innerException) => InnerException = innerException;
        public Exception InnerException { get; }
    }

    public class ProgressReportEventArgs : EventArgs
    {
    }

    /// <summary>
    /// In this stub only DriAll, Indexes, ClusteredIndexes, NonClusteredIndexes and
    /// ContinueScriptingOnError change the output, and every other option is stored but ignored.
    /// SMO applies those options too, for example by writing headers, IF NOT EXISTS guards and
    /// version-specific syntax.
    /// </summary>
    public class ScriptingOptions
    {
        public bool ContinueScriptingOnError { get; set; }
        public bool IncludeHeaders { get; set; }
        public bool ScriptBatchTerminator { get; set; }
        public bool IncludeIfNotExists { get; set; }
        public DatabaseEngineEdition TargetDatabaseEngineEdition { get; set; }
        public DatabaseEngineType TargetDatabaseEngineType { get; set; }
        public SqlServerVersion TargetServerVersion { get; set; }
        public bool ClusteredIndexes { get; set; }
        public bool Default { get; set; }
        public bool FullTextIndexes { get; set; }
        public bool NonClusteredIndexes { get; set; }
        public bool Indexes { get; set; }
        public bool SchemaQualify { get; set; }
        public bool Statistics { get; set; }
        public bool Triggers { get; set; }
        public bool DriAll { get; set; }
        public bool NoFileGroup { get; set; }
        public bool DriIncludeSystemNames { get; set; }
        public bool ExtendedProperties { get; set; }
    }

    public class DependencyCollectionNode
    {
        internal DependencyCollectionNode(Urn urn) => Urn = urn;
        public Urn Urn { get; }
    }

    public class DependencyCollection : List<DependencyCollectionNode>
    {
    }

    /// <summary>The discovered objects, each after the objects it references.</summary>
    public class DependencyTree
    {
        internal DependencyCollection Ordered { get; } = new DependencyCollection();
    }

    public class Scripter
    {
        public Server Server { get; set; }
        public ScriptingOptions Options { get; set; } = new ScriptingOptions();
        public bool PrefetchObjects { get; set; }
        public event ScriptingErrorEventHandler ScriptingError;
        public event ProgressReportEventHandler DiscoveryProgress;

        public StringCollection Script(Urn[] urns) => Script(urns.Select(u => Server.GetSmoObject(u)).ToArray());

        /// <summary>The batches that recreate each object; an object that cannot be scripted raises ScriptingError.</summary>
        public StringCollection Script(SqlSmoObject[] objects)
        {
            var batches = new StringCollection();
            foreach (var smoObject in objects)
            {
                if (smoObject is ScriptSchemaObjectBase module && module.Entry.Encrypted)
                {
                    var error = new InvalidOperationException($"The text of {Quote(module.Entry.Schema, module.Entry.Name)} is encrypted and cannot be scripted.");
                    if (ScriptingError == null || !Options.ContinueScriptingOnError) throw error;
                    ScriptingError(this, new ScriptingErrorEventArgs(error));
                    continue;
                }
                batches.AddRange(ScriptObject(smoObject).ToArray());
            }
            return batches;
        }

        private IEnumerable<string> ScriptObject(SqlSmoObject smoObject)
        {
            switch (smoObject)
            {
                case Index index:
                    yield return ScriptIndex(index.Parent.Entry, index.Entry);
                    break;
                case User user:
                    string schema = user.DefaultSchema == null ? string.Empty : $" WITH DEFAULT_SCHEMA=[{user.DefaultSchema}]";
                    if (user.UserType == UserType.External) yield return $"CREATE USER {Quote(user.Name)} FROM EXTERNAL PROVIDER";
                    else if (user.UserType == UserType.NoLogin) yield return $"CREATE USER {Quote(user.Name)} WITHOUT LOGIN{schema}";
                    else yield return $"CREATE USER {Quote(user.Name)} FOR LOGIN {Quote(user.Login)}{schema}";
                    break;
                case DatabaseRole role:
                    yield return $"CREATE ROLE {Quote(role.Name)}";
                    break;
                case ApplicationRole applicationRole:
                    yield return $"CREATE APPLICATION ROLE {Quote(applicationRole.Name)} WITH PASSWORD = N'{Guid.NewGuid():N}Aa1!'";
                    break;
                case ScriptSchemaObjectBase schemaObject when schemaObject.Entry.Kind == "Schema":
                    yield return $"CREATE SCHEMA {Quote(schemaObject.Name)}";
                    break;
                case ScriptSchemaObjectBase schemaObject when schemaObject.Entry.Kind == "Table":
                    foreach (var batch in ScriptTable(schemaObject.Entry)) yield return batch;
                    break;
                case ScriptSchemaObjectBase schemaObject:
                    yield return schemaObject.Entry.Text;
                    foreach (var index in schemaObject.Entry.Indexes.Where(ScriptsIndex)) yield return ScriptIndex(schemaObject.Entry, index);
                    break;
                default:
                    // This stub throws for every object kind outside the cases above, while the
                    // SMO Scripter can script many more kinds of objects.
                    throw new InvalidOperationException($"Scripting {smoObject.GetType().Name} is not supported.");
            }
        }

        private IEnumerable<string> ScriptTable(CatalogObject table)
        {
            var lines = table.Columns.Select(c => $"\t{Quote(c.Name)} {c.Definition}").ToList();
            if (Options.DriAll)
            {
                lines.AddRange(table.Indexes.Where(i => i.Constraint != null).Select(i =>
                    $" CONSTRAINT {Quote(i.Name)} {i.Constraint} {(i.Clustered ? "CLUSTERED" : "NONCLUSTERED")} ({Columns(i.Columns)})"));
            }
            yield return $"CREATE TABLE {Quote(table.Schema, table.Name)}({Environment.NewLine}{string.Join("," + Environment.NewLine, lines)}{Environment.NewLine})";
            foreach (var index in table.Indexes.Where(i => i.Constraint == null && ScriptsIndex(i)))
            {
                yield return ScriptIndex(table, index);
            }
            if (!Options.DriAll)
            {
                yield break;
            }
            foreach (var fk in table.ForeignKeys)
            {
                yield return $"ALTER TABLE {Quote(table.Schema, table.Name)}  WITH CHECK ADD  CONSTRAINT {Quote(fk.Name)} FOREIGN KEY({Columns(fk.Columns)}){Environment.NewLine}" +
                    $"REFERENCES {Quote(fk.ReferencedSchema, fk.ReferencedName)} ({Columns(fk.ReferencedColumns)})";
                yield return $"ALTER TABLE {Quote(table.Schema, table.Name)} CHECK CONSTRAINT {Quote(fk.Name)}";
            }
        }

        private bool ScriptsIndex(IndexEntry index) => Options.Indexes || (index.Clustered ? Options.ClusteredIndexes : Options.NonClusteredIndexes);

        private static string ScriptIndex(CatalogObject parent, IndexEntry index)
        {
            return $"CREATE {(index.Unique ? "UNIQUE " : string.Empty)}{(index.Clustered ? "CLUSTERED" : "NONCLUSTERED")} INDEX {Quote(index.Name)} ON {Quote(parent.Schema, parent.Name)}" +
                $"{Environment.NewLine}({Environment.NewLine}\t{string.Join(", ", index.Columns.Select(c => Quote(c) + " ASC"))}{Environment.NewLine})";
        }

        private static string Columns(IEnumerable<string> columns) => string.Join(", ", columns.Select(c => Quote(c)));

        private static string Quote(string schema, string name) => schema == null ? Quote(name) : Quote(schema) + "." + Quote(name);

        private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

        /// <summary>Orders the objects after the objects their text or foreign keys name.</summary>
        public DependencyTree DiscoverDependencies(Urn[] urns, bool parents)
        {
            // This stub ignores the parents argument and always walks to the objects each one
            // references. SMO walks the other way, to dependent objects, when parents is false.
            var tree = new DependencyTree();
            var visited = new HashSet<Urn>();
            foreach (var urn in urns)
            {
                Visit(urn, tree, visited);
            }
            return tree;
        }

        public DependencyCollection WalkDependencies(DependencyTree tree) => tree.Ordered;

        private void Visit(Urn urn, DependencyTree tree, HashSet<Urn> visited)
        {
            if (!visited.Add(urn))
            {
                return;
            }
            DiscoveryProgress?.Invoke(this, new ProgressReportEventArgs());
            if (urn.Type != "UnresolvedEntity" && Server.GetSmoObject(urn) is ScriptSchemaObjectBase smoObject)
            {
                var database = smoObject.Database;
                foreach (var (schema, name) in smoObject.Entry.References)
                {
                    var referenced = database.Entry.FindObject(schema, name);
                    Visit(referenced == null
                        ? new Urn(database.Urn + "/" + Urn.Segment("UnresolvedEntity", name, schema))
                        : SqlSmoObject.Wrap(database, referenced).Urn, tree, visited);
                }
            }
            tree.Ordered.Add(new DependencyCollectionNode(urn));
        }
    }
}
