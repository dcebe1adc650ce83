// Stands in for Dart.Snmp's MIB support (Agent.Mib, MibNode, NodeName). It reads a plain MIB data
// form, one node a line: name OID kind syntax access [description], '#' starts a comment;
// kind = scalar|table|column|notification, syntax = integer|octets|oid|counter|gauge|timeticks|-.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dart.Snmp
{
    // The MIB-2 system group nodes looked up by GetByNodeName.
    public enum NodeName
    {
        sysDescr,
        sysObjectID,
        sysUpTime,
        sysContact,
        sysName,
        sysLocation
    }

    public class MibNode
    {
        internal MibNode(string name, string oid, string kind, string syntax, string access, string description)
        {
            Name = name;
            Oid = oid;
            Kind = kind;
            Syntax = syntax;
            Access = access;
            Description = description;
        }

        public string Name { get; }
        public string Oid { get; }
        public string Description { get; }
        internal string Kind { get; }
        internal string Syntax { get; }
        internal string Access { get; }
        internal MibNode[] Columns { get; set; } = Array.Empty<MibNode>();

        // Instance identifier of a scalar: the node's OID with ".0".
        public string GetIid()
        {
            return Oid + ".0";
        }

        // Converts a plain value (string, number) to the SNMP type of this node's syntax.
        internal SimpleTaggedType ToValue(object value)
        {
            if (value == null || value is SimpleTaggedType)
            {
                return (SimpleTaggedType)value;
            }
            string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            switch (Syntax)
            {
                case "integer": return new SimpleType.Integer(text.Length == 0 ? 0 : int.Parse(text));
                case "counter": return new SimpleType.Counter(text.Length == 0 ? 0 : long.Parse(text));
                case "gauge": return new SimpleType.Gauge(text.Length == 0 ? 0 : long.Parse(text));
                case "timeticks": return new SimpleType.TimeTicks(text.Length == 0 ? 0 : long.Parse(text));
                case "oid": return new SimpleType.ObjectIdentifier(text.Length == 0 ? "0.0" : text);
                default: return new SimpleType.OctetString(text);
            }
        }

        public override string ToString()
        {
            return Name + " (" + Oid + ")";
        }
    }

    public class Mib
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, MibNode> _byName = new Dictionary<string, MibNode>(StringComparer.Ordinal);
        private readonly Dictionary<string, MibNode> _byOid = new Dictionary<string, MibNode>(StringComparer.Ordinal);

        // A node by its exact name, or by its numeric OID.
        public MibNode this[string name]
        {
            get
            {
                lock (_sync)
                {
                    if (name != null && _byName.TryGetValue(name, out MibNode node))
                    {
                        return node;
                    }
                    if (name != null && TryNormalize(name, out string oid) && _byOid.TryGetValue(oid, out node))
                    {
                        return node;
                    }
                }
                throw new KeyNotFoundException("MIB node '" + name + "' not found");
            }
        }

        public void Parse(Stream stream)
        {
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 4096, true))
            {
                string line;
                int number = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    number++;
                    int hash = line.IndexOf('#');
                    string[] f = (hash >= 0 ? line.Substring(0, hash) : line)
                        .Split(new[] { ' ', '\t' }, 6, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 0)
                    {
                        continue;
                    }
                    if (f.Length < 5)
                    {
                        throw new FormatException(string.Format("MIB data line {0}: expected 'name oid kind syntax access'", number));
                    }
                    string oid = Ber.OidString(Ber.ParseOid(f[1]));
                    var node = new MibNode(f[0], oid, f[2], f[3], f[4], f.Length > 5 ? f[5].Trim() : "");
                    lock (_sync)
                    {
                        _byName[node.Name] = node;
                        _byOid[oid] = node;
                    }
                }
            }
        }

        // Links the parsed nodes: each table gets its columns (table.1.N) in column order.
        public void GenerateNodes()
        {
            lock (_sync)
            {
                foreach (MibNode table in _byName.Values.Where(n => n.Kind == "table"))
                {
                    string prefix = table.Oid + ".1.";
                    table.Columns = _byName.Values
                        .Where(n => n.Kind == "column" && n.Oid.StartsWith(prefix, StringComparison.Ordinal))
                        .OrderBy(n => Ber.ParseOid(n.Oid), Comparer<uint[]>.Create(Ber.Compare))
                        .ToArray();
                }
            }
        }

        public MibNode GetByNodeName(NodeName name)
        {
            return this[name.ToString()];
        }

        public MibNode[] GetTableColumns(string tableName)
        {
            return (MibNode[])this[tableName].Columns.Clone();
        }

        private static bool TryNormalize(string oid, out string normalized)
        {
            try
            {
                normalized = Ber.OidString(Ber.ParseOid(oid));
                return true;
            }
            catch (FormatException)
            {
                normalized = null;
                return false;
            }
        }

        // The node that defines an instance OID: the longest loaded OID that is a prefix of it.
        internal MibNode Find(string id)
        {
            uint[] arcs = Ber.ParseOid(id);
            lock (_sync)
            {
                for (int n = arcs.Length; n >= 2; n--)
                {
                    if (_byOid.TryGetValue(string.Join(".", arcs.Take(n)), out MibNode node))
                    {
                        return node;
                    }
                }
            }
            return null;
        }
    }
}
