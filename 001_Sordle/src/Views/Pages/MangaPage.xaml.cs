using System.Globalization;
using System.Windows.Media;
using Sordle.Core.Models;

namespace Sordle.Views.Pages;

public sealed class ListChoice : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isChecked;

    public ListChoice(UserList list, bool alreadyAdded)
    {
        List = list;
        AlreadyAdded = alreadyAdded;
        // A list that already holds the title starts checked and disabled, so it cannot be
        // unticked here.
        _isChecked = alreadyAdded;
    }
    public UserList List { get; }
    public bool AlreadyAdded { get; }
    public bool IsEnabled => !AlreadyAdded;
    public string Display => AlreadyAdded ? List.Name + "   ✓ added" : List.Name;
    public bool IsChecked
    {
        get => _isChecked;
        // Raises on every set, even when the value is unchanged.
        set
        {
            _isChecked = value;
            PropertyChanged?.Invoke(
                this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
public sealed class ChapterRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isRead;
    private bool _isSelectable;
    private bool _isSelected;
    private bool _isDownloaded;
    private string _downloadText = string.Empty;
    public string SourceKey { get; } = "mangadex";

    public ChapterRow(CachedChapter chapter)
    {
        Chapter = chapter;
        Number = TryParseNumber(chapter.Number);
        Label = BuildLabel(chapter);
        // Available chapters show their local publish date, or nothing when undated; unavailable
        // ones show "External" when a link exists, otherwise "Unavailable".
        WhenText = chapter.IsAvailable
            ? chapter.PublishedAt is { } date ? date.LocalDateTime.ToString("MMM d, yyyy") : string.Empty
            : chapter.ExternalUrl is null ? "Unavailable" : "External";
    }

    public CachedChapter Chapter { get; }
    public double? Number { get; }
    public string Label { get; }
    public string WhenText { get; }
    public string NumberText => string.IsNullOrWhiteSpace(Chapter.Number) ? "—" : Chapter.Number!;
    public string TitleText => string.IsNullOrWhiteSpace(Chapter.Title)
        ? string.IsNullOrWhiteSpace(Chapter.Number) ? "Oneshot" : $"Chapter {Chapter.Number}"
        : Chapter.Title!;
    public string? SourceBadge { get; }
    public bool HasSourceBadge => SourceBadge is not null;
    public string? Url { get; }

    /// <summary>
    /// Changing the read state also changes both brushes, so those are raised too; setting the same
    /// value raises nothing.
    /// </summary>
    public bool IsRead
    {
        get => _isRead;
        set
        {
            if (_isRead == value)
                return;
            _isRead = value;
            Raise(nameof(IsRead));
            Raise(nameof(LabelBrush));
            Raise(nameof(MutedBrush));
        }
    }

    public Brush LabelBrush => Chapter.IsAvailable
        ? IsRead ? AvailableRead : AvailableUnread
        : IsRead ? GoneRead : GoneUnread;

    public Brush MutedBrush => IsRead ? ReadMuted : UnreadMuted;

    /// <summary>
    /// Brushes are resolved once, when the type is first used, from the application resources, so a
    /// theme switch at run time does not recolour existing or new rows.
    /// </summary>
    private static readonly Brush AvailableUnread =
        Token("Brush.Chapter.Unread");

    private static readonly Brush AvailableRead =
        Token("Brush.Chapter.Read");

    private static readonly Brush GoneUnread =
        Token("Brush.Chapter.Gone");

    private static readonly Brush GoneRead =
        Token("Brush.Chapter.GoneRead");

    private static readonly Brush ReadMuted =
        Token("Brush.Chapter.MetaRead");

    private static readonly Brush UnreadMuted =
        Token("Brush.Chapter.Meta");

    /// <summary>
    /// A chapter needs both availability and a source id to be downloaded.
    /// </summary>
    public bool CanDownload => Chapter.IsAvailable
        && !string.IsNullOrEmpty(Chapter.SourceChapterId);
    public bool IsSelectable
    {
        get => _isSelectable;
        set
        {
            if (_isSelectable != value)
            {
                _isSelectable = value;
                Raise(nameof(IsSelectable));
            }
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                Raise(nameof(IsSelected));
            }
        }
    }

    public bool IsDownloaded
    {
        get => _isDownloaded;
        set
        {
            if (_isDownloaded != value)
            {
                _isDownloaded = value;
                Raise(nameof(IsDownloaded));
            }
        }
    }

    public string DownloadText
    {
        get => _downloadText;
        set
        {
            if (_downloadText != value)
            {
                _downloadText = value;
                Raise(nameof(DownloadText));
            }
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string property)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));

    private static string BuildLabel(CachedChapter chapter)
    {
        // A blank number is treated as a oneshot, matching TitleText.
        var number = string.IsNullOrWhiteSpace(chapter.Number) ? "Oneshot" : $"Ch. {chapter.Number}";
        return string.IsNullOrWhiteSpace(chapter.Title) ? number : $"{number}   ·   {chapter.Title}";
    }

    /// <summary>
    /// Throws if the key is missing or the resource is not a Brush; Application.Current must
    /// already hold the merged dictionaries when the first row is built.
    /// </summary>
    private static Brush Token(string key)
        => (Brush)global::System.Windows.Application.Current.Resources[key];

    /// <summary>
    /// Parsed with the invariant culture so "10.5" parses the same in every locale;
    /// NumberStyles.Any also accepts thousands separators and currency signs. Null, blank or
    /// unparsable text gives null.
    /// </summary>
    private static double? TryParseNumber(string? value)
        => double.TryParse(
            value,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var number)
            ? number
            : null;
}
