/*
 * Wraps one list entry and its optional reading progress as a bindable row. Title and cover
 * address come from the entry, and progress is turned into text once, at construction. Only Cover
 * raises change notification, so an image assigned later can reach a bound view.
 */
using System.ComponentModel;
using System.Windows.Media;
using Sordle.Core.Models;

namespace Sordle.Views.Pages;

public sealed class EntryItem(UserListEntry entry, TitleProgress? progress) : INotifyPropertyChanged
{
    private ImageSource? _cover;

    public UserListEntry Entry { get; } = entry;
    public string Title => Entry.Title;
    /// <summary>
    /// MangaDex builds the 256-pixel thumbnail address only when a file name exists; AniList
    /// stores the full address in CoverFileName, so it passes through unchanged.
    /// </summary>
    public string? CoverUrl { get; } = entry.Source switch
    {
        MediaSource.MangaDex when entry.CoverFileName != null
            => $"https://uploads.mangadex.org/covers/{entry.SourceId}/{entry.CoverFileName}.256.jpg",
        MediaSource.AniList => entry.CoverFileName,
        _ => null
    };

    /// <summary>
    /// Empty when there is no progress or no chapters-read value.
    /// </summary>
    public string ReadText { get; set; } = progress?.ChaptersRead is { } chRead ? FormatNumber(chRead) : string.Empty;
    public string TotalText { get; set; } = progress?.TotalChapters?.ToString() ?? string.Empty;

    /// <summary>
    /// Whole values drop the decimal part, so 12.0 gives "12" while 12.5 stays "12.5", using
    /// invariant culture.
    /// </summary>
    private static string FormatNumber(double value) =>
        value % 1 != 0
            ? value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : ((long)value).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public ImageSource? Cover
    {
        get => _cover;
        // Stores the value before raising the event, so handlers that read Cover get the new
        // image.
        set { _cover = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cover))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
