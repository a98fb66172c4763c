namespace Sordle.Core.Sources;

/// <summary>
/// A configured manga source site.
/// </summary>
public interface IMangaSource
{
    /// <summary>
    /// Registration key, the same value stored as SourceKey on links and chapters.
    /// </summary>
    string Key { get; }
    string DisplayName { get; }
    string HomeUrl { get; }
    /// <summary>
    /// Flags telling callers which operations this source supports.
    /// </summary>
    SourceCapabilities Capabilities { get; }

    /// <summary>
    /// Search this source's site for a title.
    /// </summary>
    Task<IReadOnlyList<SourceSearchHit>> SearchAsync(
        string title,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every chapter this source knows about for one manga.
    /// </summary>
    Task<IReadOnlyList<SourceChapterInfo>> GetChaptersAsync(
        string sourceMangaId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolve one chapter into its pages. A page may carry
    /// <see cref="SourcePage.Headers"/> when the source needs them.
    /// </summary>
    Task<IReadOnlyList<SourcePage>> GetPagesAsync(
        string sourceChapterId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Extract the source's manga ID from a URL; returns <c>false</c> when
    /// the URL doesn't match this source.
    /// </summary>
    bool TryParseMangaUrl(string url, out string sourceMangaId);
}
