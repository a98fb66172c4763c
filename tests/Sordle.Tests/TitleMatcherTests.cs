/*
 * Checks that TitleMatcher.Score ranks a candidate matching a known title apart from case and
 * punctuation first, with a score of 1, above truncated forms, and an unrelated title last.
 */
using Sordle.Api.Sources;

namespace Sordle.Tests;

public class TitleMatcherTests
{
    [Fact]
    public void Ranks_the_right_title_first_across_case_and_punctuation()
    {
        string[] titles = ["Omniscient Reader's Viewpoint", "전지적 독자 시점"];
        string[] candidates = ["Omniscient Reader", "Omniscient Reader's Viewpoin", "OMNISCIENT READERS VIEWPOINT!", "The Boxer"];

        // Sorting highest score first puts the best match at index 0 and the weakest at the end.
        var ranked = candidates.OrderByDescending(c => TitleMatcher.Score(titles, c)).ToList();

        Assert.Equal("OMNISCIENT READERS VIEWPOINT!", ranked[0]);
        Assert.Equal(1, TitleMatcher.Score(titles, ranked[0]));
        Assert.Equal("The Boxer", ranked[^1]);
    }
}
