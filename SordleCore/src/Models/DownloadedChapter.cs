namespace Sordle.Core.Models;

/// <summary>
/// Records a downloaded chapter, identified by
/// <c>(MangaId, SourceKey, SourceChapterId)</c>.
/// </summary>
public sealed class DownloadedChapter
{
    public int Id { get; set; }
    /// <summary>
    /// Together with SourceKey and SourceChapterId identifies one download.
    /// </summary>
    public string MangaId { get; set; } = "";
    public string SourceKey { get; set; } = "";
    public string SourceChapterId { get; set; } = "";
    /// <summary>
    /// Raw number text, so it can be null or non-numeric.
    /// </summary>
    public string? ChapterNumber { get; set; }

    /// <summary>Path of the chapter folder on disk.</summary>
    public string FolderPath { get; set; } = "";
    /// <summary>
    /// Page count written with the download.
    /// </summary>
    public int PageCount { get; set; }
    public DateTimeOffset DownloadedAt { get; set; }
}
