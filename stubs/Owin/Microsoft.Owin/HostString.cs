// Stand-in for Microsoft.Owin.HostString (Katana): the host and optional port of a request, as in the Host header.
using System;

namespace Microsoft.Owin
{
    /// <summary>The host and optional port, e.g. "localhost:9000".</summary>
    public struct HostString : IEquatable<HostString>
    {
        private readonly string _value;

        public HostString(string value)
        {
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }

        public override string ToString()
        {
            return _value ?? string.Empty;
        }

        public bool Equals(HostString other)
        {
            return string.Equals(_value, other._value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is HostString other && Equals(other);
        }

        public override int GetHashCode()
        {
            return _value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(_value);
        }

        public static bool operator ==(HostString left, HostString right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(HostString left, HostString right)
        {
            return !left.Equals(right);
        }
    }
}
