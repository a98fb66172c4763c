namespace Sordle.Core.Models;

/// <summary>
/// Generic key/value cache entry holding a serialized payload together with
/// its fetch and expiry times.
/// </summary>
public sealed class CacheEntry
{
    /// <summary>
    /// Lookup key; one payload per key.
    /// </summary>
    public string Key { get; set; } = "";

    /// <summary>JSON-serialized payload.</summary>
    public string Payload { get; set; } = "";

    public DateTimeOffset FetchedAt { get; set; }
    /// <summary>
    /// After this time the payload counts as stale.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
}
