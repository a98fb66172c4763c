using System.Text.Json;
using Sordle.Core.Settings;
using Sordle.Core.Sources;

namespace Sordle.Api.Sources;

/// <summary>
/// Every registered <see cref="IMangaSource"/>, with the reader's choice of which are on and in
/// what order, stored as JSON in <see cref="ISettingsStore"/>.
/// </summary>
public sealed class SourceRegistry
{
    /// <summary>The settings key the source settings are stored under.</summary>
    public const string SettingsKey = "sources.settings";

    private readonly ISettingsStore _settings;

    public SourceRegistry(IEnumerable<IMangaSource> sources, ISettingsStore settings)
    {
        All = sources.ToList();
        _settings = settings;
    }

    /// <summary>The registered sources, in registration order.</summary>
    public IReadOnlyList<IMangaSource> All { get; }

    /// <summary>The source registered under <paramref name="key"/>, or null.</summary>
    public IMangaSource? Get(string key) => All.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// One setting per registered source: stored ones in their stored order, then sources with
    /// no stored setting (disabled) in registration order. Orders are renumbered 0..n-1.
    /// </summary>
    public async Task<IReadOnlyList<SourceSetting>> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        var json = await _settings.GetAsync(SettingsKey, cancellationToken);
        var stored = json is null ? [] : JsonSerializer.Deserialize<List<SourceSetting>>(json) ?? [];

        // Settings of sources no longer registered are dropped.
        var settings = stored.Where(s => Get(s.Key) is not null)
            .OrderBy(s => s.Order)
            .DistinctBy(s => s.Key)
            .ToList();
        foreach (var source in All)
        {
            if (settings.All(s => s.Key != source.Key))
                settings.Add(new SourceSetting(source.Key, false, settings.Count));
        }

        return settings.Select((s, i) => s with { Order = i }).ToList();
    }

    /// <summary>Stores the settings as given, ordered by <see cref="SourceSetting.Order"/>.</summary>
    public Task SaveSettingsAsync(IEnumerable<SourceSetting> settings, CancellationToken cancellationToken = default)
        => _settings.SetAsync(SettingsKey, JsonSerializer.Serialize(settings.OrderBy(s => s.Order)), cancellationToken);
}
