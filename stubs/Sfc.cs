// Stand-in for Microsoft.SqlServer.Management.Sdk.Sfc: the Urn that names SMO objects, as the
// migration library reads it. It is not the real SMO framework.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.SqlServer.Management.Sdk.Sfc
{
    /// <summary>A path such as Server[@Name='s']/Database[@Name='d']/Table[@Name='t' and @Schema='dbo'].</summary>
    public sealed class Urn : IEquatable<Urn>
    {
        private readonly string _value;
        private readonly List<(string Type, SortedDictionary<string, string> Attributes)> _segments;

        public Urn(string value)
        {
            _value = value ?? throw new ArgumentNullException(nameof(value));
            _segments = Parse(value);
        }

        public static implicit operator Urn(string value) => new Urn(value);

        public static implicit operator string(Urn urn) => urn?.ToString();

        /// <summary>The type of the last segment, e.g. Table.</summary>
        public string Type => _segments.Count == 0 ? string.Empty : _segments[_segments.Count - 1].Type;

        public Urn Parent => _segments.Count > 1 ? new Urn(Format(_segments.Take(_segments.Count - 1))) : null;

        public string GetAttribute(string attributeName)
        {
            return _segments.Count > 0 && _segments[_segments.Count - 1].Attributes.TryGetValue(attributeName, out var value) ? value : null;
        }

        /// <summary>The attribute of the first segment of the given type, e.g. the database name.</summary>
        internal string GetAttribute(string attributeName, string type)
        {
            var segment = _segments.FirstOrDefault(s => string.Equals(s.Type, type, StringComparison.OrdinalIgnoreCase));
            return segment.Attributes != null && segment.Attributes.TryGetValue(attributeName, out var value) ? value : null;
        }

        internal static string Segment(string type, string name, string schema = null)
        {
            return schema == null ? $"{type}[@Name='{Escape(name)}']" : $"{type}[@Name='{Escape(name)}' and @Schema='{Escape(schema)}']";
        }

        private static string Escape(string value) => value.Replace("'", "''");

        public override string ToString() => _value;

        public bool Equals(Urn other) => !(other is null) && string.Equals(Format(_segments), Format(other._segments), StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as Urn);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Format(_segments));

        public static bool operator ==(Urn left, Urn right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(Urn left, Urn right) => !(left == right);

        private static string Format(IEnumerable<(string Type, SortedDictionary<string, string> Attributes)> segments)
        {
            return string.Join("/", segments.Select(s => s.Attributes.Count == 0 ? s.Type
                : s.Type + "[" + string.Join(" and ", s.Attributes.Select(a => $"@{a.Key}='{Escape(a.Value)}'")) + "]"));
        }

        private static List<(string, SortedDictionary<string, string>)> Parse(string value)
        {
            var segments = new List<(string, SortedDictionary<string, string>)>();
            int i = 0;
            while (i < value.Length)
            {
                int start = i;
                while (i < value.Length && value[i] != '[' && value[i] != '/') i++;
                string type = value.Substring(start, i - start).Trim();
                var attributes = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (i < value.Length && value[i] == '[')
                {
                    i++;
                    while (i < value.Length && value[i] != ']')
                    {
                        int at = value.IndexOf('@', i);
                        int eq = value.IndexOf('=', at);
                        string name = value.Substring(at + 1, eq - at - 1).Trim();
                        i = value.IndexOf('\'', eq) + 1;
                        var text = new StringBuilder();
                        while (i < value.Length && !(value[i] == '\'' && (i + 1 >= value.Length || value[i + 1] != '\'')))
                        {
                            text.Append(value[i]);
                            i += value[i] == '\'' ? 2 : 1;
                        }
                        attributes[name] = text.ToString();
                        i++;
                        while (i < value.Length && value[i] != '@' && value[i] != ']') i++;
                    }
                    i++;
                }
                segments.Add((type, attributes));
                if (i < value.Length && value[i] == '/') i++;
            }
            return segments;
        }
    }
}
