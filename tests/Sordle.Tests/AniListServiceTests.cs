using Microsoft.Extensions.DependencyInjection;
using Sordle.Api;
using Sordle.Api.AniList;
using Sordle.Api.AniList.Models;
using Sordle.Tests.Support;

namespace Sordle.Tests;

/// <summary>
/// The anime catalogue through <see cref="CachedAniListService"/> over <see cref="AniListClient"/>
/// pointed at the AniList stand-in, with the SQLite response cache and settings store.
/// </summary>
public class AniListServiceTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    /// <summary>The requests that leave the client.</summary>
    private readonly WireLog _requests = new();

    /// <summary>A fresh database with the AniList services registered as the app registers them.</summary>
    private TestDatabase Open()
    {
        var db = new TestDatabase();
        db.Services.AddSingleton(new AniListClient(new HttpClient(_requests.Handler()) { BaseAddress = new Uri(server.BaseUrl + "/anilist") }));
        db.Services.AddSingleton<ContentRatings>();
        db.Services.AddSingleton<CachedAniListService>();
        return db;
    }

    /// <summary>
    /// Allows safe, suggestive and pornographic; the tests below expect adult titles only after
    /// this call.
    /// </summary>
    private static Task AllowAdultAsync(TestDatabase db) =>
        db.Get<ContentRatings>().SetAllowedAsync([ContentRatings.Safe, ContentRatings.Suggestive, ContentRatings.Pornographic]);

    /// <summary>
    /// Assert.Equal compares the sequences element by element, so order counts; callers sort by Id
    /// wherever order is not part of the check.
    /// </summary>
    private static void AssertIds(int[] expected, IEnumerable<AniMedia> media) => Assert.Equal(expected, media.Select(m => m.Id));

    [Fact]
    public async Task Trending_leaves_adult_titles_out_until_pornographic_is_allowed()
    {
        using var db = Open();
        var aniList = db.Get<CachedAniListService>();

        var safe = await aniList.GetTrendingAsync(3);
        AssertIds([1004, 1001, 1007], safe);
        Assert.Equal("Dreams Blooming at Night", safe[0].DisplayTitle);
        Assert.EndsWith("/anilist/img/1004-xl.png", safe[0].CoverUrl);

        // Allowing the first three entries of All is expected to give the same list as the
        // default. Only after pornographic is allowed does the adult title 1006 lead the trend,
        // pushing 1007 out of the top three.
        await db.Get<ContentRatings>().SetAllowedAsync(ContentRatings.All.Take(3));
        AssertIds([1004, 1001, 1007], await aniList.GetTrendingAsync(3));
        await AllowAdultAsync(db);
        AssertIds([1006, 1004, 1001], await aniList.GetTrendingAsync(3));
    }

    [Fact]
    public async Task Search_leaves_adult_titles_out_until_pornographic_is_allowed()
    {
        using var db = Open();
        var aniList = db.Get<CachedAniListService>();

        AssertIds([1004], await aniList.SearchAsync("yoru"));

        await AllowAdultAsync(db);
        // The upper-case query is expected to find what "yoru" found, plus the adult 1006 now that
        // it is allowed.
        AssertIds([1004, 1006], (await aniList.SearchAsync("YORU")).OrderBy(m => m.Id));
    }

    [Fact]
    public async Task Advanced_search_applies_every_filter_and_pages()
    {
        using var db = Open();
        var aniList = db.Get<CachedAniListService>();
        Task<List<AniMedia>> Search(AniListMediaFilter filter) => aniList.AdvancedSearchAsync(filter);

        AssertIds([1003, 1010], await Search(new() { Search = "moon", Sort = "TITLE_ROMAJI" }));
        AssertIds([1003, 1009, 1004], await Search(new() { GenreIn = ["Drama"], GenreNotIn = ["Mecha", "Music"], Sort = "SCORE_DESC" }));
        AssertIds([1008, 1010, 1005], await Search(new()
        {
            FormatIn = ["TV", "OVA"], StatusIn = ["FINISHED", "HIATUS"], Sort = "POPULARITY_DESC", IncludeAdult = true,
        }));
        AssertIds([1010, 1002, 1009], await Search(new() { SeasonYear = 2022, Sort = "TRENDING_DESC" }));
        // With three per page, page 1 holds the first three titles and page 2 the fourth to sixth,
        // as the next line expects.
        AssertIds([1007, 1004, 1001], await Search(new() { Sort = "START_DATE_DESC", PerPage = 3 }));
        AssertIds([1007, 1010, 1002], await Search(new() { Sort = "POPULARITY_DESC", PerPage = 3, Page = 2 }));
        // Page 4 would start at the tenth title; it comes back empty, so without adult titles this
        // unfiltered list holds at most nine.
        Assert.Empty(await Search(new() { Sort = "POPULARITY_DESC", PerPage = 3, Page = 4 }));

        await AllowAdultAsync(db);
        AssertIds([1006, 1005], await Search(new() { FormatIn = ["OVA"], Sort = "SCORE" }));
    }

    [Fact]
    public async Task Details_bring_description_banner_tags_and_episodes_and_genres_come_back()
    {
        using var db = Open();
        var aniList = db.Get<CachedAniListService>();

        var media = await aniList.GetAnimeAsync(1003);

        Assert.Equal(("Blade of the Moon", "MOVIE", 2021, 1, 85), (media!.DisplayTitle, media.Format, media.SeasonYear, media.Episodes, media.AverageScore));
        // The description is expected to keep its HTML markup as the source sends it.
        Assert.StartsWith("<b>One night, one duel.</b>", media.Description);
        Assert.EndsWith("/anilist/img/1003-banner.png", media.BannerImage);
        Assert.Equal(["Swordplay", "Female Protagonist"], media.Tags.Select(t => t.Name));
        Assert.Equal("Theme-Action", media.Tags[0].Category);
        Assert.Equal(["Action", "Drama", "Fantasy"], media.Genres);

        var genres = await aniList.GetGenresAsync();
        // Hentai is in the list although adult titles are not allowed, so the genre list is not
        // narrowed by the rating preference.
        Assert.Equal(["Action", "Adventure", "Comedy", "Drama", "Fantasy", "Hentai", "Mecha", "Music", "Romance", "Sci-Fi", "Slice of Life"], genres);
    }

    [Fact]
    public async Task A_second_identical_call_is_served_from_the_cache()
    {
        using var db = Open();
        var aniList = db.Get<CachedAniListService>();

        // Five distinct calls, each made twice, should cost five requests. " Moon" must hit the
        // entry stored for "moon", so the cache key ignores surrounding spaces and case.
        await aniList.GetTrendingAsync(5);
        await aniList.GetTrendingAsync(5);
        await aniList.SearchAsync("moon");
        await aniList.SearchAsync(" Moon");
        await aniList.GetAnimeAsync(1001);
        await aniList.GetAnimeAsync(1001);
        await aniList.GetGenresAsync();
        await aniList.GetGenresAsync();
        await aniList.AdvancedSearchAsync(new() { GenreIn = ["Action"] });
        var again = await aniList.AdvancedSearchAsync(new() { GenreIn = ["Action"] });
        Assert.Equal(5, _requests.Count);
        AssertIds([1001, 1003, 1008], again.OrderBy(m => m.Id));

        // A different count makes a sixth request. The same count of five after the allowed
        // ratings change makes a seventh, so both the count and the allowed set are part of the
        // key.
        await aniList.GetTrendingAsync(6);
        await AllowAdultAsync(db);
        await aniList.GetTrendingAsync(5);
        Assert.Equal(7, _requests.Count);
    }
}
