namespace Sordle.Core.Models;

/// <summary>
/// Maps a MangaDex manga onto a source's manga, one link per
/// <c>(MangaDexId, SourceKey)</c>.
/// </summary>
public sealed class SourceLink
{
    public int Id { get; set; }
    public string MangaDexId { get; set; } = "";

    /// <summary>Source registration key.</summary>
    public string SourceKey { get; set; } = "";

    /// <summary>
    /// Null when no source manga was chosen, as with NotFound or Ignored.
    /// </summary>
    public string? SourceMangaId { get; set; }
    public string? SourceUrl { get; set; }
    public string? SourceTitle { get; set; }

    /// <summary>Score from the matcher.</summary>
    public double MatchScore { get; set; }

    /// <summary>True once the user has confirmed this link.</summary>
    public bool UserConfirmed { get; set; }

    /// <summary>
    /// Defaults to Linked, value 0, unless set.
    /// </summary>
    public SourceLinkStatus Status { get; set; }
    public DateTimeOffset LinkedAt { get; set; }
    public DateTimeOffset? LastCheckedAt { get; set; }
    /// <summary>
    /// Null when the last check raised no error.
    /// </summary>
    public string? LastError { get; set; }
}
