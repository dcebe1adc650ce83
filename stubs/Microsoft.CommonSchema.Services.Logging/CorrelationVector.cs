// Stand-in for Microsoft.CommonSchema.Services.Logging.CorrelationVector: "base.n.n" vectors that trace a request across services.
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace Microsoft.CommonSchema.Services.Logging
{
    /// <summary>V1 vectors have a 16-character base and at most 63 characters; V2 a 22-character base and at most 127.</summary>
    public enum CorrelationVectorVersion
    {
        V1,
        V2,
    }

    /// <summary>
    /// A correlation vector: a random base64 base followed by dot-separated counters, e.g.
    /// <c>tul4NUsfs9Cl7mOf.1.2</c>. A service extends the vector it receives with ".0" and
    /// increments the last counter for each call it makes.
    /// </summary>
    public sealed class CorrelationVector
    {
        private const string Base64Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        private static readonly Regex _format = new Regex(@"^[A-Za-z0-9+/]{16}([A-Za-z0-9+/]{6})?(\.[0-9]+)+$", RegexOptions.CultureInvariant);

        private readonly string _base;
        private long _extension;

        /// <summary>A new vector with a random base and the counter 0.</summary>
        public CorrelationVector(CorrelationVectorVersion version)
            : this(NewBase(version), 0, version)
        {
        }

        private CorrelationVector(string baseVector, long extension, CorrelationVectorVersion version)
        {
            _base = baseVector;
            _extension = extension;
            Version = version;
        }

        public CorrelationVectorVersion Version { get; }

        public string Value
        {
            get { return _base + "." + _extension; }
        }

        /// <summary>Reads a vector; text that is not a valid vector gives a new vector instead.</summary>
        public static CorrelationVector Parse(string correlationVector)
        {
            if (correlationVector == null || !_format.IsMatch(correlationVector))
            {
                return new CorrelationVector(CorrelationVectorVersion.V1);
            }
            CorrelationVectorVersion version = correlationVector.IndexOf('.') == 16 ? CorrelationVectorVersion.V1 : CorrelationVectorVersion.V2;
            if (correlationVector.Length > MaxLength(version))
            {
                return new CorrelationVector(version);
            }
            int lastDot = correlationVector.LastIndexOf('.');
            return long.TryParse(correlationVector.AsSpan(lastDot + 1), out long extension)
                ? new CorrelationVector(correlationVector.Substring(0, lastDot), extension, version)
                : new CorrelationVector(version);
        }

        /// <summary>The received vector with a new ".0" counter appended (a new vector when it is not valid, the same one when it is full).</summary>
        public static CorrelationVector Extend(string correlationVector)
        {
            CorrelationVector parsed = Parse(correlationVector);
            if (parsed.Value != correlationVector || correlationVector.Length + 2 > MaxLength(parsed.Version))
            {
                return parsed;
            }
            return new CorrelationVector(correlationVector, 0, parsed.Version);
        }

        /// <summary>Increments the last counter and returns the new value.</summary>
        public string Increment()
        {
            return _base + "." + Interlocked.Increment(ref _extension);
        }

        public override string ToString()
        {
            return Value;
        }

        private static int MaxLength(CorrelationVectorVersion version)
        {
            return version == CorrelationVectorVersion.V1 ? 63 : 127;
        }

        private static string NewBase(CorrelationVectorVersion version)
        {
            int length = version == CorrelationVectorVersion.V1 ? 16 : 22;
            var chars = new char[length];
            for (int i = 0; i < length; i++)
            {
                chars[i] = Base64Chars[RandomNumberGenerator.GetInt32(Base64Chars.Length)];
            }
            return new string(chars);
        }
    }
}
