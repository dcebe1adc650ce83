// Stand-in for Microsoft.IC3.ServiceShared.IdentityTypes.Aad.TenantId: an AAD tenant id, compared without case.
using System;

namespace Microsoft.IC3.ServiceShared.IdentityTypes.Aad
{
    /// <summary>An AAD tenant id as the token carried it.</summary>
    public readonly struct TenantId : IEquatable<TenantId>
    {
        private readonly string _value;

        public TenantId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("A tenant id can't be empty.", nameof(value));
            }
            _value = value.Trim();
        }

        /// <summary>A tenant id from a string; null stays null.</summary>
        public static implicit operator TenantId?(string value)
        {
            return value == null ? (TenantId?)null : new TenantId(value);
        }

        public bool Equals(TenantId other)
        {
            return string.Equals(_value, other._value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is TenantId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return _value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(_value);
        }

        public override string ToString()
        {
            return _value ?? string.Empty;
        }
    }
}
