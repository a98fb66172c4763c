/*
 * Checks MangaQuery.ToQueryString with no server involved. It covers parameter order, the defaults
 * of limit 20, offset 0 and relevance descending, and the escaping of values. It also checks that
 * a tag mode is written only when its tag list has entries.
 */
using Sordle.Api.MangaDex;

namespace Sordle.Tests;

/// <summary>The query string MangaDex's /manga search is sent with.</summary>
public class MangaQueryTests
{
    [Fact]
    public void A_plain_query_sends_no_tag_modes_and_its_paging_and_order()
    {
        // A whitespace-only title is left out entirely, and a non-descending order is written as
        // asc.
        var query = new MangaQuery { Title = "  ", Limit = 10, Offset = 30, OrderField = "followedCount", OrderDescending = false };

        Assert.Equal("limit=10&offset=30&order[followedCount]=asc", query.ToQueryString());
    }

    [Fact]
    public void Tag_modes_come_only_with_their_tags_and_values_are_escaped()
    {
        var query = new MangaQuery { Title = "Kaguya & Co/Love?", IncludedTagsMode = TagsMode.Or, Year = 2019 };
        query.IncludedTagIds.AddRange(["t1", "t 2"]);
        query.ContentRatings.Add("safe");
        query.Statuses.Add("ongoing");
        query.Demographics.Add("seinen");
        query.Includes.Add("cover_art");

        Assert.Equal(
            "title=Kaguya%20%26%20Co%2FLove%3F&includedTags[]=t1&includedTags[]=t%202&includedTagsMode=OR" +
            "&contentRating[]=safe&status[]=ongoing&publicationDemographic[]=seinen&includes[]=cover_art" +
            "&year=2019&limit=20&offset=0&order[relevance]=desc",
            query.ToQueryString());

        // An excluded tag brings excludedTagsMode=OR without it being set, while no included mode
        // appears.
        var excluded = new MangaQuery();
        excluded.ExcludedTagIds.Add("t3");
        Assert.Equal("excludedTags[]=t3&excludedTagsMode=OR&limit=20&offset=0&order[relevance]=desc", excluded.ToQueryString());
    }
}
