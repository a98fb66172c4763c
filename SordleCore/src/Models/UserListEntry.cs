namespace Sordle.Core.Models;

/// <summary>
/// One title saved to a list. Cover and title are stored on the entry so
/// lists can be shown without querying the source for every row.
/// </summary>
public sealed class UserListEntry
{
    public int Id { get; set; }
    /// <summary>
    /// The list that holds this entry; moving an entry changes it.
    /// </summary>
    public int UserListId { get; set; }
    public MediaSource Source { get; set; } = MediaSource.MangaDex;
    /// <summary>
    /// Together with Source identifies the title within the list.
    /// </summary>
    public string SourceId { get; set; } = "";

    public string Title { get; set; } = "";
    /// <summary>
    /// A file name rather than a URL, so covers are kept locally.
    /// </summary>
    public string? CoverFileName { get; set; }
    public DateTimeOffset AddedAt { get; set; }
}
