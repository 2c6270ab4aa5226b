// Stand-in for part of nopCommerce (the host): cache keys and the static (in-memory) cache, written from the plug-in's calls.
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

public class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes = prefixes?.ToList() ?? new List<string>();
    }

    public string Key { get; protected set; }
    public List<string> Prefixes { get; protected set; }
    /// <summary>Cache time in minutes</summary>
    public int CacheTime { get; set; } = 60;

    /// <summary>A copy whose key and prefixes are formatted with the (invariant) parameters</summary>
    public virtual CacheKey Create(params object[] keyObjects)
    {
        string format(string text) => keyObjects?.Length > 0 ? string.Format(CultureInfo.InvariantCulture, text, keyObjects) : text;
        return new CacheKey(format(Key), Prefixes.Select(format).ToArray()) { CacheTime = CacheTime };
    }
}

public interface IStaticCacheManager
{
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    Task<T> GetAsync<T>(CacheKey key);
    Task SetAsync(CacheKey key, object data);
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
}

/// <summary>Keeps entries in memory until their cache time passes</summary>
public class MemoryStaticCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Data, DateTime ExpiresUtc, IList<string> Prefixes)> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The keys held now (expired ones included until read)</summary>
    public IReadOnlyCollection<string> Keys => _entries.Keys.ToList();

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) => cacheKey.Create(cacheKeyParameters);

    public Task<T> GetAsync<T>(CacheKey key)
    {
        if (!_entries.TryGetValue(key.Key, out var entry))
            return Task.FromResult(default(T));

        if (entry.ExpiresUtc <= DateTime.UtcNow)
        {
            _entries.TryRemove(key.Key, out _);
            return Task.FromResult(default(T));
        }

        return Task.FromResult(entry.Data is T data ? data : default);
    }

    public Task SetAsync(CacheKey key, object data)
    {
        if (key.CacheTime > 0 && data != null)
            _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime), key.Prefixes);

        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(cacheKey.Create(cacheKeyParameters).Key, out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        prefix = prefixParameters?.Length > 0 ? string.Format(CultureInfo.InvariantCulture, prefix, prefixParameters) : prefix;
        foreach (var (key, entry) in _entries)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                entry.Prefixes.Any(item => string.Equals(item, prefix, StringComparison.OrdinalIgnoreCase)))
                _entries.TryRemove(key, out _);
        }

        return Task.CompletedTask;
    }
}
