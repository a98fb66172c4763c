namespace Sordle.Core.Caching;

/// <summary>
/// Lightweight key/value cache for API responses.
/// </summary>
public interface IResponseCache
{
    /// <summary>
    /// Returns default when the key is absent.
    /// </summary>
    Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// The ttl sets how long the stored value counts as fresh.
    /// </summary>
    Task SetAsync<T>(string key, T value, TimeSpan ttl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the cached payload if it's fresh; otherwise calls
    /// <paramref name="fetch"/>, caches the result, and returns it.
    /// </summary>
    Task<T?> GetOrFetchAsync<T>(
        string key,
        TimeSpan ttl,
        Func<CancellationToken, Task<T>> fetch,
        CancellationToken cancellationToken = default);
}
