// Stands in for the BER (X.690) layer of Dart.Snmp: the definite-length subset SNMP uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Dart.Snmp
{
    internal static class Ber
    {
        public const byte Integer = 0x02, OctetString = 0x04, Null = 0x05, Oid = 0x06, Sequence = 0x30;

        public static byte[] Tlv(byte tag, byte[] content)
        {
            var ms = new MemoryStream(content.Length + 6);
            ms.WriteByte(tag);
            byte[] len = Length(content.Length);
            ms.Write(len, 0, len.Length);
            ms.Write(content, 0, content.Length);
            return ms.ToArray();
        }

        public static byte[] Seq(byte tag, params byte[][] parts)
        {
            var ms = new MemoryStream();
            foreach (byte[] p in parts)
            {
                ms.Write(p, 0, p.Length);
            }
            return Tlv(tag, ms.ToArray());
        }

        public static byte[] Length(int n)
        {
            if (n < 0x80)
            {
                return new[] { (byte)n };
            }
            var bytes = new List<byte>();
            for (int v = n; v > 0; v >>= 8)
            {
                bytes.Insert(0, (byte)v);
            }
            bytes.Insert(0, (byte)(0x80 | bytes.Count));
            return bytes.ToArray();
        }

        public static int HeaderLength(int contentLength)
        {
            return 1 + Length(contentLength).Length;
        }

        public static byte[] Int(long v)
        {
            return Tlv(Integer, SignedContent(v));
        }

        public static byte[] Octets(byte[] b)
        {
            return Tlv(OctetString, b ?? Array.Empty<byte>());
        }

        public static byte[] SignedContent(long v)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)v);
                v >>= 8;
            }
            while (!((v == 0 && (bytes[0] & 0x80) == 0) || (v == -1 && (bytes[0] & 0x80) != 0)));
            return bytes.ToArray();
        }

        public static byte[] UnsignedContent(uint v)
        {
            return SignedContent(v);
        }

        public static long ReadSigned(byte[] c)
        {
            if (c.Length == 0 || c.Length > 8)
            {
                throw new FormatException("bad INTEGER length");
            }
            long v = (c[0] & 0x80) != 0 ? -1 : 0;
            foreach (byte b in c)
            {
                v = (v << 8) | b;
            }
            return v;
        }

        public static long ReadUnsigned(byte[] c)
        {
            long v = 0;
            foreach (byte b in c)
            {
                v = (v << 8) | b;
            }
            return v & 0xFFFFFFFFL;
        }

        // "1.3.6.1" (a leading dot is allowed) -> arcs; throws FormatException on anything else.
        public static uint[] ParseOid(string s)
        {
            if (s == null)
            {
                throw new FormatException("null OID");
            }
            string[] parts = s.TrimStart('.').Split('.');
            var arcs = new uint[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out arcs[i]))
                {
                    throw new FormatException("invalid OID '" + s + "'");
                }
            }
            if (arcs.Length < 2 || arcs[0] > 2 || (arcs[0] < 2 && arcs[1] >= 40))
            {
                throw new FormatException("invalid OID '" + s + "'");
            }
            return arcs;
        }

        public static string OidString(uint[] arcs)
        {
            return string.Join(".", arcs);
        }

        public static byte[] OidContent(uint[] arcs)
        {
            var ms = new MemoryStream();
            WriteSubId(ms, (ulong)arcs[0] * 40 + arcs[1]);
            for (int i = 2; i < arcs.Length; i++)
            {
                WriteSubId(ms, arcs[i]);
            }
            return ms.ToArray();
        }

        private static void WriteSubId(MemoryStream ms, ulong v)
        {
            var bytes = new List<byte> { (byte)(v & 0x7F) };
            for (v >>= 7; v > 0; v >>= 7)
            {
                bytes.Insert(0, (byte)(0x80 | (v & 0x7F)));
            }
            ms.Write(bytes.ToArray(), 0, bytes.Count);
        }

        public static uint[] ReadOid(byte[] c)
        {
            var arcs = new List<uint>();
            ulong v = 0;
            foreach (byte b in c)
            {
                v = (v << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) != 0)
                {
                    continue;
                }
                if (arcs.Count == 0)
                {
                    uint first = v < 40 ? 0u : v < 80 ? 1u : 2u;
                    arcs.Add(first);
                    arcs.Add(checked((uint)(v - first * 40)));
                }
                else
                {
                    arcs.Add(checked((uint)v));
                }
                v = 0;
            }
            if (arcs.Count < 2)
            {
                throw new FormatException("bad OID encoding");
            }
            return arcs.ToArray();
        }

        public static int Compare(uint[] a, uint[] b)
        {
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i] < b[i] ? -1 : 1;
                }
            }
            return a.Length.CompareTo(b.Length);
        }
    }

    // Reads TLVs from a slice of one buffer; offsets stay absolute so a caller can patch the buffer.
    internal sealed class BerReader
    {
        private readonly byte[] _buf;
        private int _pos;
        private readonly int _end;

        public BerReader(byte[] buf, int start, int end)
        {
            _buf = buf;
            _pos = start;
            _end = end;
        }

        public byte[] Buffer => _buf;
        public bool More => _pos < _end;

        // Reads one TLV header, skips its value and returns where the value lies.
        public byte Next(out int start, out int length)
        {
            if (_pos + 2 > _end)
            {
                throw new FormatException("truncated BER");
            }
            byte tag = _buf[_pos++];
            int len = _buf[_pos++];
            if (len > 0x80)
            {
                int n = len & 0x7F;
                if (n > 3 || _pos + n > _end)
                {
                    throw new FormatException("bad BER length");
                }
                len = 0;
                for (int i = 0; i < n; i++)
                {
                    len = (len << 8) | _buf[_pos++];
                }
            }
            else if (len == 0x80)
            {
                throw new FormatException("indefinite length not supported");
            }
            if (_pos + len > _end)
            {
                throw new FormatException("truncated BER value");
            }
            start = _pos;
            length = len;
            _pos += len;
            return tag;
        }

        public byte Next(out byte[] content)
        {
            byte tag = Next(out int start, out int len);
            content = new byte[len];
            Array.Copy(_buf, start, content, 0, len);
            return tag;
        }

        public BerReader Enter(byte expected)
        {
            byte tag = Next(out int start, out int len);
            if (tag != expected)
            {
                throw new FormatException(string.Format("expected tag 0x{0:X2}, got 0x{1:X2}", expected, tag));
            }
            return new BerReader(_buf, start, start + len);
        }

        public byte[] Read(byte expected)
        {
            if (Next(out byte[] content) != expected)
            {
                throw new FormatException(string.Format("expected tag 0x{0:X2}", expected));
            }
            return content;
        }

        public long ReadInt()
        {
            return Ber.ReadSigned(Read(Ber.Integer));
        }
    }
}
