// Stands in for Dart.Snmp's Variable (a varbind: instance OID, value, MIB definition) and the
// agent's variable collection, kept in OID order for GETNEXT.
using System.Collections.Generic;

namespace Dart.Snmp
{
    public class Variable
    {
        // A scalar instance (node OID + ".0") with no value yet.
        public Variable(MibNode node) : this(node, null)
        {
        }

        // A scalar instance; a plain value takes the SNMP type of the node's syntax.
        public Variable(MibNode node, object value)
        {
            Id = node.GetIid();
            Definition = node;
            Value = node.ToValue(value);
        }

        // A table cell: column OID + "." + index.
        public Variable(MibNode column, object value, string index)
        {
            Id = Ber.OidString(Ber.ParseOid(column.Oid + "." + index));
            Definition = column;
            Value = column.ToValue(value);
        }

        public Variable(string id, SimpleTaggedType value)
        {
            Id = Ber.OidString(Ber.ParseOid(id));
            Value = value;
        }

        public string Id { get; }
        public SimpleTaggedType Value { get; set; }
        public MibNode Definition { get; internal set; }

        internal byte[] Encode()
        {
            byte[] value = Value != null ? Value.Encode() : new byte[] { Ber.Null, 0 };
            return Ber.Seq(Ber.Sequence, Ber.Tlv(Ber.Oid, Ber.OidContent(Ber.ParseOid(Id))), value);
        }

        public override string ToString()
        {
            return (Definition != null ? Definition.Name + " " : "") + Id + " = " + (Value != null ? Value.ToString() : "Null");
        }
    }

    // The agent's variables keyed by instance OID string; enumeration and GETNEXT follow OID order.
    public class VariableCollection
    {
        private readonly SortedDictionary<uint[], Variable> _items =
            new SortedDictionary<uint[], Variable>(Comparer<uint[]>.Create(Ber.Compare));

        // Get throws KeyNotFoundException for an absent id; set adds or replaces.
        public Variable this[string id]
        {
            get
            {
                lock (_items)
                {
                    return _items[Ber.ParseOid(id)];
                }
            }
            set
            {
                lock (_items)
                {
                    _items[Ber.ParseOid(id)] = value;
                }
            }
        }

        // Adds the variable under its Id, replacing one already there.
        public void Add(Variable variable)
        {
            this[variable.Id] = variable;
        }

        public bool Remove(string id)
        {
            lock (_items)
            {
                return _items.Remove(Ber.ParseOid(id));
            }
        }

        internal Variable Find(string id)
        {
            lock (_items)
            {
                return _items.TryGetValue(Ber.ParseOid(id), out Variable v) ? v : null;
            }
        }

        // The first variable whose OID sorts after id, or null at the end of the MIB view.
        internal Variable Next(string id)
        {
            uint[] key = Ber.ParseOid(id);
            lock (_items)
            {
                foreach (KeyValuePair<uint[], Variable> item in _items)
                {
                    if (Ber.Compare(item.Key, key) > 0)
                    {
                        return item.Value;
                    }
                }
            }
            return null;
        }
    }
}
