using System.Collections.Generic;

namespace TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks;

/// <summary>
/// Set of discovered instances; Add and Remove report whether the set changed.
/// </summary>
public interface IDiscoveredTrouterSet<T>
{
    /// <summary>
    /// Adds the item to the collection.
    /// </summary>
    /// <param name="key">The key.</param>
    bool Add(T key);

    /// <summary>
    /// Removes the specified key.
    /// </summary>
    /// <param name="key">The key to be removed.</param>
    bool Remove(T key);

    /// <summary>
    /// Returns the key set.
    /// </summary>
    ISet<T> KeySet();
}
