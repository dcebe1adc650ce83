// Stand-in for Microsoft.Owin.PathString (Katana): an unescaped request path (or path base) that starts with '/'.
using System;

namespace Microsoft.Owin
{
    /// <summary>An unescaped request path; empty or starting with '/'. Compares case-insensitively.</summary>
    public struct PathString : IEquatable<PathString>
    {
        /// <summary>The empty path.</summary>
        public static readonly PathString Empty = new PathString(string.Empty);

        private readonly string _value;

        /// <summary>Creates a path from an unescaped value that is null, empty or starts with '/'.</summary>
        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
            {
                throw new ArgumentException("The path must start with '/': " + value, nameof(value));
            }
            _value = value;
        }

        /// <summary>The unescaped path.</summary>
        public string Value
        {
            get { return _value; }
        }

        public bool HasValue
        {
            get { return !string.IsNullOrEmpty(_value); }
        }

        /// <summary>Whether this path is <paramref name="other"/> or goes on below it ("/a/b" starts with "/a", "/ab" does not).</summary>
        public bool StartsWithSegments(PathString other)
        {
            return StartsWithSegments(other, out _);
        }

        /// <summary>As <see cref="StartsWithSegments(PathString)"/>, giving the rest of the path.</summary>
        public bool StartsWithSegments(PathString other, out PathString remaining)
        {
            string value = _value ?? string.Empty;
            string prefix = other._value ?? string.Empty;
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && (value.Length == prefix.Length || value[prefix.Length] == '/'))
            {
                remaining = new PathString(value.Substring(prefix.Length));
                return true;
            }
            remaining = Empty;
            return false;
        }

        /// <summary>This path followed by <paramref name="other"/>.</summary>
        public PathString Add(PathString other)
        {
            return new PathString(_value + other._value);
        }

        /// <summary>This path (escaped) followed by the query string (with '?').</summary>
        public string Add(QueryString other)
        {
            return ToUriComponent() + other.ToString();
        }

        /// <summary>The escaped path, as it appears in a URI.</summary>
        public override string ToString()
        {
            return ToUriComponent();
        }

        internal string ToUriComponent()
        {
            return HasValue ? new Microsoft.AspNetCore.Http.PathString(_value).ToUriComponent() : string.Empty;
        }

        public bool Equals(PathString other)
        {
            return string.Equals(_value ?? string.Empty, other._value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is PathString other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(_value ?? string.Empty);
        }

        public static bool operator ==(PathString left, PathString right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PathString left, PathString right)
        {
            return !left.Equals(right);
        }

        /// <summary>The unescaped value.</summary>
        public static implicit operator string(PathString path)
        {
            return path._value;
        }
    }
}
