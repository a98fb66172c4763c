/*
 * Tests the content-rating preference, which reads and writes a comma-separated setting through
 * the SQLite settings store, and the static Apply that narrows a manga query to the allowed set.
 */
using Sordle.Api;
using Sordle.Api.MangaDex;
using Sordle.Core.Settings;
using Sordle.Tests.Support;

namespace Sordle.Tests;

/// <summary>The content-rating preference over the SQLite settings store, and its query filter.</summary>
public class ContentRatingsTests
{
    [Fact]
    public async Task Stored_text_is_normalised_and_nothing_known_gives_the_default()
    {
        using var db = new TestDatabase();
        var settings = db.Get<ISettingsStore>();

        Assert.Equal(ContentRatings.Default, await new ContentRatings(settings).GetAllowedAsync());

        // The stored text is expected to be trimmed and lower-cased, with duplicates and unknown
        // names dropped. It comes back as safe then erotica rather than in stored order.
        await settings.SetAsync(ContentRatings.SettingsKey, " Erotica,SAFE,safe,bogus");
        Assert.Equal(["safe", "erotica"], await new ContentRatings(settings).GetAllowedAsync());

        // A first read that fails gives the default for that call only; the next read finds the saved set.
        var ratings = new ContentRatings(settings);
        Assert.Equal(ContentRatings.Default, await ratings.GetAllowedAsync(new CancellationToken(canceled: true)));
        Assert.Equal(["safe", "erotica"], await ratings.GetAllowedAsync());
    }

    [Fact]
    public async Task Saving_a_set_stores_it_normalised_and_raises_Changed()
    {
        using var db = new TestDatabase();
        var settings = db.Get<ISettingsStore>();
        var ratings = new ContentRatings(settings);
        Assert.Equal(ContentRatings.Default, await ratings.GetAllowedAsync());
        var changed = 0;
        ratings.Changed += (_, _) => changed++;

        // Saving normalises the same way, so the setting holds "safe,pornographic", and Changed
        // fires exactly once.
        await ratings.SetAllowedAsync(["Pornographic", "safe"]);
        Assert.Equal(["safe", "pornographic"], await ratings.GetAllowedAsync());
        Assert.Equal("safe,pornographic", await settings.GetAsync(ContentRatings.SettingsKey));
        Assert.Equal(1, changed);
    }

    [Fact]
    public void Apply_drops_ratings_not_allowed_and_fills_an_empty_query_with_the_allowed_set()
    {
        var asked = new MangaQuery();
        asked.ContentRatings.AddRange(["safe", "pornographic"]);
        // The default allows safe and suggestive. The requested ratings are intersected with it,
        // so pornographic is dropped.
        ContentRatings.Apply(asked, ContentRatings.Default);
        Assert.Equal(["safe"], asked.ContentRatings);

        var none = new MangaQuery();
        none.ContentRatings.Add("erotica");
        // Erotica alone leaves nothing after the intersection, and an empty list is filled with
        // the whole allowed set.
        ContentRatings.Apply(none, ContentRatings.Default);
        Assert.Equal(["safe", "suggestive"], none.ContentRatings);
    }
}
