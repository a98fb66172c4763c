namespace Sordle.Core.Sources;

/// <summary>
/// One image page inside a chapter, resolved by an
/// <see cref="IChapterPageSource"/>. The page is fetched from
/// <see cref="Url"/> with the supplied <see cref="Headers"/>.
/// </summary>
public sealed record SourcePage(
    string Url,
    IReadOnlyDictionary<string, string>? Headers = null,
    string? SourceKey = null);
