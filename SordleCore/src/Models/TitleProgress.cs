namespace Sordle.Core.Models;

/// <summary>
/// Progress record for a single title, identified by
/// <c>(Source, SourceId)</c>.
/// </summary>
public sealed class TitleProgress
{
    public int Id { get; set; }
    /// <summary>
    /// Defaults to MangaDex, value 0, so an unset source reads as MangaDex.
    /// </summary>
    public MediaSource Source { get; set; } = MediaSource.MangaDex;
    public string SourceId { get; set; } = "";

    /// <summary>
    /// Double so half chapters such as 10.5 count; null means not recorded.
    /// </summary>
    public double? ChaptersRead { get; set; }
    public int? TotalChapters { get; set; }
    /// <summary>
    /// Null means no mode chosen for this title.
    /// </summary>
    public ReaderMode? ReaderMode { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }
}
