/*
 * Fixed-width binary encoding for tunnel frames. Numbers are written with BitConverter in the
 * host's byte order, booleans as one byte, and strings and byte arrays as a 4-byte length prefix
 * followed by the raw bytes. Readers mirror the writers and throw EndOfStreamException on a short
 * stream or InvalidDataException on values the writers never produce. Both ends must share byte
 * order.
 */
using JetBrains.Annotations;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;

namespace Common.WebSocketTunnel
{
    /// <summary>Extensions to Stream methods for fixed-width reads/writes of primitives.</summary>
    internal static class StreamExtensions
    {
        public static void ReadFully([NotNull] this Stream s, [NotNull] byte[] bytes)
        {
            // Streams such as GZipStream return fewer bytes than asked for before their end, so
            // reading goes on until all bytes are in; EndOfStreamException when the stream ends first.
            s.ReadExactly(bytes, 0, bytes.Length);
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "bool", Justification = "Reviewed.")]
        public static bool ReadBool([NotNull] this Stream s)
        {
            var bytes = new byte[1];
            s.ReadFully(bytes);
            // Only 0 and 1 are accepted, so a stray byte such as 2 signals a misaligned or corrupt
            // stream instead of reading as true.
            if (bytes[0] > 1)
            {
                throw new InvalidDataException("Bool is not 0 or 1");
            }

            return bytes[0] != 0;
        }

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "short", Justification = "Reviewed.")]
        public static short ReadShort([NotNull] this Stream s)
        {
            var bytes = new byte[2];
            s.ReadFully(bytes);
            // Byte order follows the machine, as in WriteShort. On a little-endian host, bytes 01
            // 02 read as 0x0201 = 513.
            return BitConverter.ToInt16(bytes, 0);
        }

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "int", Justification = "Reviewed.")]
        public static int ReadInt([NotNull] this Stream s)
        {
            var bytes = new byte[4];
            s.ReadFully(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }

        public static long ReadLong([NotNull] this Stream s)
        {
            var bytes = new byte[8];
            s.ReadFully(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }

        /// <summary>
        /// The limit counts UTF-8 bytes, not characters: with maxLength 3, "é" (2 bytes) passes but
        /// "éé" (4 bytes) throws.
        /// </summary>
        public static string ReadString([NotNull] this Stream s, int maxLength)
        {
            var bytes = s.ReadByteArray(maxLength);
            return Encoding.UTF8.GetString(bytes);
        }

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "byte", Justification = "Reviewed.")]
        public static byte[] ReadByteArray([NotNull] this Stream s, int maxLength)
        {
            var length = s.ReadInt();
            // The limit is inclusive and checked before allocation, so a corrupt prefix such as
            // 2,000,000,000 throws instead of allocating. A zero prefix yields an empty array,
            // never null.
            if (length < 0 || length > maxLength)
            {
                throw new InvalidDataException(string.Format("Data length {0} is invalid (expected 0-{1})", length, maxLength));
            }

            var ret = new byte[length];
            s.ReadFully(ret);
            return ret;
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "bool", Justification = "Reviewed."), SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "Reviewed.")]
        [SuppressMessage("Microsoft.Naming", "CA1719:ParameterNamesShouldNotMatchTypeNames", MessageId = "0#", Justification = "Reviewed.")]
        public static void WriteBool([NotNull] this Stream s, bool val) => s.Write(new[] { (byte)(val ? 1 : 0) }, 0, 1);

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "short", Justification = "Reviewed.")]
        public static void WriteShort([NotNull] this Stream s, short val)
        {
            var bytes = BitConverter.GetBytes(val);
            s.Write(bytes, 0, bytes.Length);
        }

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "int", Justification = "Reviewed.")]
        public static void WriteInt([NotNull] this Stream s, int val)
        {
            var bytes = BitConverter.GetBytes(val);
            s.Write(bytes, 0, bytes.Length);
        }

        public static void WriteLong([NotNull] this Stream s, long val)
        {
            var bytes = BitConverter.GetBytes(val);
            s.Write(bytes, 0, bytes.Length);
        }

        public static void WriteString([NotNull] this Stream s, string val)
        {
            // Null is written as an empty string, so ReadString returns "" for both null and "".
            var bytes = Encoding.UTF8.GetBytes(val ?? string.Empty);
            s.WriteByteArray(bytes);
        }

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "byte", Justification = "Reviewed."), SuppressMessage("Microsoft.Naming", "CA1719:ParameterNamesShouldNotMatchTypeNames", MessageId = "0#", Justification = "Reviewed.")]
        public static void WriteByteArray([NotNull] this Stream s, byte[] val)
        {
            // Null and empty both encode as a bare zero prefix, which ReadByteArray turns back
            // into an empty array.
            if (val == null || val.Length == 0)
            {
                s.WriteInt(0);
                return;
            }

            s.WriteInt(val.Length);
            s.Write(val, 0, val.Length);
        }

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "byte", Justification = "Reviewed."), SuppressMessage("Microsoft.Naming", "CA1719:ParameterNamesShouldNotMatchTypeNames", MessageId = "0#", Justification = "Reviewed.")]
        public static void WriteByteArray([NotNull] this Stream s, byte[] val, int offset, int count)
        {
            // Only count is checked here. A 10-byte val with offset 2 and count 3 writes prefix 3
            // then val[2..4]. A null array writes a zero prefix whatever count says.
            if (val == null || count == 0)
            {
                s.WriteInt(0);
                return;
            }

            s.WriteInt(count);
            s.Write(val, offset, count);
        }
    }
}
