/*
 * Checks SourceRegistry settings over a test database. Sources start disabled in registration
 * order, saved settings keep their order and flags, and a source registered later is appended at
 * the end, disabled. NamedSource only supplies a key so that a registry can list it.
 */
using Sordle.Api.Sources;
using Sordle.Api.Sources.Toonily;
using Sordle.Core.Settings;
using Sordle.Core.Sources;
using Sordle.Tests.Support;

namespace Sordle.Tests;

public class SourceRegistryTests
{
    [Fact]
    public async Task Settings_start_disabled_in_registration_order_and_keep_order_and_flags()
    {
        using var db = new TestDatabase();
        var store = db.Get<ISettingsStore>();
        // Registration order gives the first Order values: toonily 0, other 1.
        var registry = new SourceRegistry([new ToonilySource(), new NamedSource("other")], store);

        var initial = await registry.GetSettingsAsync();
        Assert.Equal(new[] { ("toonily", false, 0), ("other", false, 1) }, initial.Select(s => (s.Key, s.Enabled, s.Order)));

        // Saving swaps the order and enables other; a new registry over the same store must read
        // this back.
        await registry.SaveSettingsAsync([new SourceSetting("other", true, 0), new SourceSetting("toonily", false, 1)]);
        // A source registered later joins after the stored ones, off.
        var later = new SourceRegistry([new ToonilySource(), new NamedSource("other"), new NamedSource("new")], store);
        // The stored order wins over registration order, and new is given order 2, after the two
        // stored entries.
        var reloaded = await later.GetSettingsAsync();
        Assert.Equal(new[] { ("other", true, 0), ("toonily", false, 1), ("new", false, 2) },
            reloaded.Select(s => (s.Key, s.Enabled, s.Order)));
    }

    /// <summary>A registered source that is never asked for anything.</summary>
    private sealed class NamedSource(string key) : IMangaSource
    {
        /// <summary>
        /// Beyond the key and names, every member throws, so any test that calls one fails at once.
        /// </summary>
        public string Key => key;
        public string DisplayName => key;
        public string HomeUrl => "";
        public SourceCapabilities Capabilities => SourceCapabilities.None;
        public Task<IReadOnlyList<SourceSearchHit>> SearchAsync(string title, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<SourceChapterInfo>> GetChaptersAsync(string sourceMangaId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<SourcePage>> GetPagesAsync(string sourceChapterId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public bool TryParseMangaUrl(string url, out string sourceMangaId) => throw new NotSupportedException();
    }
}
