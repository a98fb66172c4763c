namespace Sordle.Core.Settings;

/// <summary>
/// Stores app settings as string key and value pairs.
/// </summary>
public interface ISettingsStore
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null value removes the key, so GetAsync then returns null.
    /// </summary>
    Task SetAsync(string key, string? value, CancellationToken cancellationToken = default);
}
