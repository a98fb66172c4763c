namespace Sordle.Core.Sources;

/// <summary>
/// Resolves chapter pages via <see cref="GetPagesAsync"/> and fetches the
/// bytes of each returned <see cref="SourcePage"/>.
/// </summary>
public interface IChapterPageSource
{
    Task<IReadOnlyList<SourcePage>> GetPagesAsync(
        ChapterRef chapter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uses the page's Url and Headers to fetch the image bytes.
    /// </summary>
    Task<byte[]> GetPageBytesAsync(
        SourcePage page,
        CancellationToken cancellationToken = default);
}
