// Stands in for Dart.Snmp's SNMP value types (SimpleTaggedType, SimpleType.*): SMI types of RFC 2578
// with their BER tags, plus the varbind exceptions of RFC 3416.
using System;
using System.Text;

namespace Dart.Snmp
{
    public abstract class SimpleTaggedType
    {
        internal abstract byte Tag { get; }

        internal abstract byte[] Content();

        internal byte[] Encode()
        {
            return Ber.Tlv(Tag, Content());
        }

        internal static SimpleTaggedType Decode(byte tag, byte[] c)
        {
            switch (tag)
            {
                case Ber.Integer: return new SimpleType.Integer((int)Ber.ReadSigned(c));
                case Ber.OctetString: return new SimpleType.OctetString(c);
                case Ber.Oid: return new SimpleType.ObjectIdentifier(Ber.OidString(Ber.ReadOid(c)));
                case 0x41: return new SimpleType.Counter(Ber.ReadUnsigned(c));
                case 0x42: return new SimpleType.Gauge(Ber.ReadUnsigned(c));
                case 0x43: return new SimpleType.TimeTicks(Ber.ReadUnsigned(c));
                default: return new SimpleType.Other(tag, c);
            }
        }
    }

    public static class SimpleType
    {
        public class Integer : SimpleTaggedType
        {
            public Integer(int value)
            {
                Value = value;
            }

            public int Value { get; set; }
            internal override byte Tag => Ber.Integer;
            internal override byte[] Content() => Ber.SignedContent(Value);
            public override string ToString() => Value.ToString();
        }

        public class OctetString : SimpleTaggedType
        {
            private readonly byte[] _data;

            public OctetString(string value)
            {
                _data = Encoding.UTF8.GetBytes(value ?? "");
            }

            public OctetString(byte[] value)
            {
                _data = (byte[])(value ?? Array.Empty<byte>()).Clone();
            }

            internal override byte Tag => Ber.OctetString;
            internal override byte[] Content() => _data;
            public override string ToString() => Encoding.UTF8.GetString(_data);
        }

        public class ObjectIdentifier : SimpleTaggedType
        {
            private readonly uint[] _arcs;

            public ObjectIdentifier(string value)
            {
                _arcs = Ber.ParseOid(value);
            }

            internal override byte Tag => Ber.Oid;
            internal override byte[] Content() => Ber.OidContent(_arcs);
            public override string ToString() => Ber.OidString(_arcs);
        }

        // Unsigned 32-bit application types; values are kept modulo 2^32.
        public abstract class Unsigned32 : SimpleTaggedType
        {
            protected Unsigned32(long value)
            {
                Value = value & 0xFFFFFFFFL;
            }

            public long Value { get; set; }
            internal override byte[] Content() => Ber.UnsignedContent((uint)Value);
            public override string ToString() => Value.ToString();
        }

        public class Counter : Unsigned32
        {
            public Counter(long value) : base(value)
            {
            }

            internal override byte Tag => 0x41;
        }

        public class Gauge : Unsigned32
        {
            public Gauge(long value) : base(value)
            {
            }

            internal override byte Tag => 0x42;
        }

        public class TimeTicks : Unsigned32
        {
            public TimeTicks(long value) : base(value)
            {
            }

            internal override byte Tag => 0x43;
        }

        // NULL, the varbind exceptions and any type not modelled above (IpAddress, Counter64...),
        // kept as tag and content so it re-encodes unchanged.
        internal class Other : SimpleTaggedType
        {
            public const byte NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82;
            private readonly byte _tag;
            private readonly byte[] _data;

            public Other(byte tag, byte[] data = null)
            {
                _tag = tag;
                _data = data ?? Array.Empty<byte>();
            }

            internal override byte Tag => _tag;
            internal override byte[] Content() => _data;

            public override string ToString()
            {
                switch (_tag)
                {
                    case Ber.Null: return "Null";
                    case NoSuchObject: return "noSuchObject";
                    case NoSuchInstance: return "noSuchInstance";
                    case EndOfMibView: return "endOfMibView";
                    default: return string.Format("[0x{0:X2}] {1}", _tag, Convert.ToHexString(_data));
                }
            }
        }
    }
}
