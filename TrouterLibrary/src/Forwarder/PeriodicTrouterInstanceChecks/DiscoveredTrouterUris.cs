/*
 * Thread-safe set of discovered instance URIs built on a ConcurrentDictionary whose byte values
 * are placeholders, so only the keys matter. Add and Remove report whether the set actually
 * changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Common.DataStructures;

namespace TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks;

public sealed class DiscoveredTrouterUris : IDiscoveredTrouterSet<InstanceUri>
{
    private const int InitialCapacity = 401;
    private const byte DefaultValue = 0;

    private readonly ConcurrentDictionary<InstanceUri, byte> _uriSet = new(Environment.ProcessorCount, InitialCapacity);

    /// <inheritdoc />
    public bool Add(InstanceUri key) => _uriSet.TryAdd(key, DefaultValue);

    /// <inheritdoc />
    public bool Remove(InstanceUri key) => _uriSet.TryRemove(key, out _);

    /// <inheritdoc />
    public ISet<InstanceUri> KeySet()
    {
        // KeySet copies the current keys into a new HashSet, so callers can iterate or change the
        // result without touching the shared dictionary.
        using var uriEnumerator = _uriSet.GetEnumerator();

        var uriSnapshot = new HashSet<InstanceUri>();
        while (uriEnumerator.MoveNext())
        {
            uriSnapshot.Add(uriEnumerator.Current.Key);
        }

        return uriSnapshot;
    }
}
