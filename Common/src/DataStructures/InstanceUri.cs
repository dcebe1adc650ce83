/*
 * Value type pairing a host string with a port string, with equality, hash code and ==/!= all
 * ignoring case, so "Host" and "host" count as the same instance key.
 */
using System;

namespace Common.DataStructures
{
    public readonly struct InstanceUri : IEquatable<InstanceUri>
    {
        /// <summary>
        /// Equals, GetHashCode and comparison operators are customized to be case insensitive.
        /// </summary>
        private const int ArbitraryPrimeNumber = 397;
        public string Host { get; }
        public string Port { get; }

        public InstanceUri(string host, string port)
        {
            Host = host;
            Port = port;
        }

        public bool Equals(InstanceUri other)
        {
            return string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(Port, other.Port, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            // Null or any non-InstanceUri object is unequal; a boxed InstanceUri is unboxed and
            // compared through the typed Equals.
            if (!(obj is InstanceUri))
            {
                return false;
            }

            var other = (InstanceUri)obj;
            return Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR, so this is (hash(Host) * 397) ^ hash(Port). Both
            // parts use the case-insensitive comparer that Equals uses, so equal values get equal
            // hashes.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Host) * ArbitraryPrimeNumber ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Port);
        }
        
        public static bool operator ==(InstanceUri left, InstanceUri right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(InstanceUri left, InstanceUri right)
        {
            return !(left == right);
        }
    }
}
