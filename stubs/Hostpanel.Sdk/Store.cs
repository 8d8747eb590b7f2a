// Stand-in for the Hostpanel plugin SDK (not the real SDK): only the members this plugin calls, and the
// in-memory store a host hands a plugin.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>A plugin's private key-value store.</summary>
public interface IPluginStore
{
    /// <summary>Reads a value, or <see langword="null"/> when the key is absent.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Writes a value over any earlier one.</summary>
    Task SetAsync(string key, string value, CancellationToken ct);

    /// <summary>Removes a key, if present.</summary>
    Task RemoveAsync(string key, CancellationToken ct);
}

/// <summary>A store that can write atomically.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    /// <summary>
    /// Writes the value only when the key is absent, atomically; the entry lapses after the lifetime.
    /// </summary>
    /// <returns>Whether the value was written.</returns>
    Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan lifetime, CancellationToken ct);
}

/// <summary>The store is full.</summary>
public sealed class PluginStoreQuotaException : Exception
{
    /// <summary>Creates the exception.</summary>
    public PluginStoreQuotaException()
        : base("The plugin store is full.")
    {
    }
}

/// <summary>The store a host hands a plugin, kept in memory.</summary>
public sealed class MemoryPluginStore : IPluginStoreAdvanced
{
    private readonly Dictionary<string, (string Value, DateTimeOffset? Lapses)> _entries = new(StringComparer.Ordinal);
    private readonly int? _capacity;

    /// <summary>Creates a store.</summary>
    /// <param name="capacity">The most entries it holds, as a full host store does; none for no bound.</param>
    public MemoryPluginStore(int? capacity = null)
    {
        _capacity = capacity;
    }

    /// <inheritdoc />
    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_entries)
        {
            return Task.FromResult(Live(key) ? _entries[key].Value : null);
        }
    }

    /// <inheritdoc />
    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);
        lock (_entries)
        {
            Write(key, value, null);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task RemoveAsync(string key, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_entries)
        {
            _entries.Remove(key);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan lifetime, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);
        lock (_entries)
        {
            if (Live(key))
            {
                return Task.FromResult(false);
            }

            Write(key, value, DateTimeOffset.UtcNow + lifetime);
            return Task.FromResult(true);
        }
    }

    // A lapsed entry is dropped when next touched, so it neither answers nor counts toward the capacity.
    private bool Live(string key)
    {
        if (_entries.TryGetValue(key, out var entry) && entry.Lapses <= DateTimeOffset.UtcNow)
        {
            _entries.Remove(key);
        }

        return _entries.ContainsKey(key);
    }

    private void Write(string key, string value, DateTimeOffset? lapses)
    {
        if (!Live(key) && _entries.Count >= _capacity)
        {
            throw new PluginStoreQuotaException();
        }

        _entries[key] = (value, lapses);
    }
}
