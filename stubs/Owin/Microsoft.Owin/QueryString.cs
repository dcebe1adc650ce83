// Stand-in for Microsoft.Owin.QueryString (Katana): the escaped query string of a request, without the leading '?'.
using System;

namespace Microsoft.Owin
{
    /// <summary>The escaped query string; <see cref="Value"/> has no leading '?', <see cref="ToString"/> has one.</summary>
    public struct QueryString : IEquatable<QueryString>
    {
        /// <summary>No query string.</summary>
        public static readonly QueryString Empty = new QueryString(string.Empty);

        private readonly string _value;

        /// <summary>Creates a query string from its escaped value, without the leading '?'.</summary>
        public QueryString(string value)
        {
            _value = value;
        }

        /// <summary>The escaped query string without the leading '?'.</summary>
        public string Value
        {
            get { return _value; }
        }

        public bool HasValue
        {
            get { return !string.IsNullOrEmpty(_value); }
        }

        /// <summary>"?" and the value, or "" when there is none.</summary>
        public override string ToString()
        {
            return HasValue ? "?" + _value.Replace("#", "%23") : string.Empty;
        }

        public bool Equals(QueryString other)
        {
            return string.Equals(_value ?? string.Empty, other._value ?? string.Empty, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is QueryString other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (_value ?? string.Empty).GetHashCode();
        }

        public static bool operator ==(QueryString left, QueryString right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(QueryString left, QueryString right)
        {
            return !left.Equals(right);
        }
    }
}
