// Stand-in for the hosting panel's plugin SDK: a plugin's key-value store, with the panel side's
// in-memory store that the example and the tests use.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>A plugin's own key-value store.</summary>
public interface IPluginStore
{
    /// <summary>The value under the key, or null.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Sets the value under the key.</summary>
    Task SetAsync(string key, string value, CancellationToken ct);

    /// <summary>Removes the key.</summary>
    Task RemoveAsync(string key, CancellationToken ct);
}

/// <summary>A store that can also set a key only when it is absent.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    /// <summary>Sets the value for the lifetime unless the key holds one; true when it was set.</summary>
    Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan lifetime, CancellationToken ct);
}

/// <summary>The panel side: a store in memory, whose lifetimes run on the given clock.</summary>
public sealed class InMemoryPluginStore(TimeProvider time) : IPluginStoreAdvanced
{
    private readonly Dictionary<string, (string Value, DateTimeOffset? Expires)> _entries = [];

    /// <inheritdoc/>
    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        lock (_entries)
        {
            return Task.FromResult(Live(key));
        }
    }

    /// <inheritdoc/>
    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        lock (_entries)
        {
            _entries[key] = (value, null);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task RemoveAsync(string key, CancellationToken ct)
    {
        lock (_entries)
        {
            _entries.Remove(key);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan lifetime, CancellationToken ct)
    {
        lock (_entries)
        {
            if (Live(key) is not null)
            {
                return Task.FromResult(false);
            }

            _entries[key] = (value, time.GetUtcNow() + lifetime);
            return Task.FromResult(true);
        }
    }

    // An expired entry reads as absent.
    private string? Live(string key) =>
        _entries.TryGetValue(key, out var entry) && (entry.Expires is not { } expires || time.GetUtcNow() < expires)
            ? entry.Value
            : null;
}
