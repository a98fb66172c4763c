using System;
using System.ComponentModel;
using System.Windows.Media;

using Sordle.Api.MangaDex.Models;

namespace Sordle.Views.Pages;





/// <summary>
/// One manga tile in the grid. Cover / Meta / Pill update asynchronously and
/// the grid's virtualization recycles tiles, so every display property
/// raises change notification rather than being captured once at build.
/// </summary>
public sealed class MangaCard : INotifyPropertyChanged
{
    #region Constructors

    public MangaCard(string id, string title, string coverUrl, string coverFileName, Manga source)
    {
        Id            = id;
        Title         = title;
        CoverUrl      = coverUrl;
        CoverFileName = coverFileName;
        Source        = source;
    }

    /// <summary>
    /// Browse tile built from a search/page result. The Manga rides along so the
    /// detail flow can reuse the already-loaded metadata instead of re-fetching.
    /// </summary>
    public MangaCard(Manga source, string title, string coverUrl)
        : this(source.Id, title, coverUrl, source.CoverFileName, source) { }

    /// <summary>
    /// Library tile. Carries no Source; opening it does the one GET by id.
    /// </summary>
    public static MangaCard FromEntry(Core.Models.UserListEntry entry)
    {
        // Library entries may lack a cover file name, in which case CoverUrl stays null. Otherwise
        // the URL points at the 256-pixel variant under the entry's source id.
        return new MangaCard(entry.SourceId, entry.Title,
            coverUrl:      entry.CoverFileName is { } fileName
                               ? $"https://uploads.mangadex.org/covers/{entry.SourceId}/{fileName}.256.jpg"
                               : null,
            coverFileName: entry.CoverFileName,
            source:        null);
    }

    #endregion





    public string Id { get; }

    public string Title { get; }

    public string CoverUrl { get; }

    public string CoverFileName { get; }

    /// <summary>
    /// Settable so a library tile, which starts with a null Source, can have one attached later.
    /// </summary>
    public Manga Source { get; set; }

    /// <summary>
    /// The highest-numbered chapter this manga's reader has marked as read, or
    /// null when they have never opened one. Drives the progress bar and the
    /// "up to" label; set where MangaPage builds the card, from the same
    /// <c>TitleProgress.ChaptersRead</c> the details page uses.
    /// </summary>
    public double? ReadUpTo { get; set; }

    /// <summary>Raw number of the newest <em>available</em> chapter: the denominator for
    /// <see cref="ReadUpTo"/>. Set by MangaPage's enrichment alongside the bar, so
    /// <c>Progress</c> can be trusted without re-deriving it from <c>Meta</c>.</summary>
    public string LatestChapter { get; set; }

    /// <summary>
    /// When the reader last marked a chapter of this manga read; drives the
    /// "Last read" sort. Null for never-read entries.
    /// </summary>
    public DateTimeOffset? LastRead { get; set; }



    ImageSource _cover;
    public ImageSource Cover
    {
        get => _cover;
        // No equality check here, so assigning the same value still raises a change notification.
        set { _cover = value; Raise(nameof(Cover)); }
    }

    string _listName;
    public string ListName
    {
        get => _listName;
        set
        {
            // The equality check skips redundant notifications; InList is derived from this field,
            // so it is raised alongside ListName whenever the value actually changes.
            if (_listName == value) return;
            _listName = value;
            Raise(nameof(ListName));
            Raise(nameof(InList));
        }
    }

    /// <summary>
    /// Computed from the backing field, so it has no setter and only notifies through ListName's
    /// setter.
    /// </summary>
    public bool InList => _listName is not null;

    string _meta;
    public string Meta
    {
        get => _meta;
        set { _meta = value; Raise(nameof(Meta)); }
    }

    string _pill;
    public string Pill
    {
        get => _pill;
        set { _pill = value; Raise(nameof(Pill)); }
    }

    /// <summary>
    /// A negative value means no progress bar is shown; cards start hidden until a progress value
    /// is assigned.
    /// </summary>
    double _progress = -1; // -1 = hidden
    public double Progress
    {
        get => _progress;
        set { _progress = value; Raise(nameof(Progress)); }
    }





    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Handlers are read once via the null-conditional, so a card with no subscribers raises
    /// nothing.
    /// </summary>
    void Raise(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
