// Stand-in for Microsoft.Azure.Management.ResourceManager.Abstractions.Region: a cloud region by name.
using System;

namespace Microsoft.Azure.Management.ResourceManager.Abstractions
{
    public sealed class Region : IEquatable<Region>
    {
        private Region(string name)
        {
            Name = name;
        }

        /// <summary>The region name, lower case without spaces (e.g. "westeurope").</summary>
        public string Name { get; }

        /// <summary>The region of the name (case and spaces ignored); null for a null or empty name.</summary>
        public static Region Get(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            return new Region(name.Replace(" ", string.Empty).ToLowerInvariant());
        }

        public bool Equals(Region other)
        {
            return other != null && other.Name == Name;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Region);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
