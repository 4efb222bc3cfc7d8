/*
 * Maps integer ids to names and back for a fixed set of pairs that a derived class passes to the
 * constructor. Instance gives one lazily created object per derived type. Each direction's
 * dictionary is built on its first lookup. Misses return fallback values that a derived class can
 * override.
 */
using System.Collections.Frozen;

namespace ZalleVia;

public abstract class Lookup<T> : ILookup
    where T : Lookup<T>, new()
{
    /// <summary>
    /// Duplicate ids, or names equal when case is ignored, make ToFrozenDictionary throw when that
    /// map is first built, not in the constructor.
    /// </summary>
    protected readonly (int Id, string Name)[] _data;

    private readonly Lazy<IDictionary<int, string>> _idToName;
    private readonly Lazy<IDictionary<string, int>> _nameToId;

    private static class InstanceHolder
    {
        /// <summary>
        /// Being a nested static class, it delays creating T until Instance is first read.
        /// </summary>
        internal static readonly T Value = new();
    }

    public static T Instance => InstanceHolder.Value;

    protected Lookup(params (int Id, string Name)[] data)
    {
        _data = data;
        _idToName = new Lazy<IDictionary<int, string>>(BuildIdMap);
        _nameToId = new Lazy<IDictionary<string, int>>(BuildNameMap);
    }

    public virtual int FallbackId => -1;

    public virtual string FallbackName => string.Empty;

    private IDictionary<int, string> BuildIdMap()
    {
        return _data.ToFrozenDictionary(
            x => x.Id,
            x => x.Name
        );
    }

    private IDictionary<string, int> BuildNameMap()
    {
        return _data.ToFrozenDictionary(
            x => x.Name,
            x => x.Id,
            StringComparer.OrdinalIgnoreCase
        );
    }

    public virtual string Get(int id)
    {
        return _idToName.Value.TryGetValue(id, out var name)
            ? name
            : FallbackName;
    }

    public virtual int Get(string name)
    {
        // Null is looked up as an empty string because dictionary keys cannot be null, and names
        // match ignoring case, so "Abc" and "ABC" find the same id.
        return _nameToId.Value.TryGetValue(name ?? string.Empty, out var id)
            ? id
            : FallbackId;
    }
}
