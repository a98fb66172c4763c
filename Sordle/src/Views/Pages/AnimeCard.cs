using System.ComponentModel;
using Sordle.Api.AniList.Models;

namespace Sordle.Views.Pages;

/// <summary>
/// One anime tile, the twin of <see cref="MangaCard"/>. The cover and the list badge arrive
/// after the tile is shown, so both raise change notification.
/// </summary>
public sealed class AnimeCard : INotifyPropertyChanged
{
    private ImageSource? _cover;
    private string? _listName;

    /// <summary>
    /// Tile built from a search or trending result; the media rides along so the details page can
    /// show it without another request.
    /// </summary>
    public AnimeCard(AniMedia source, string title, string? coverUrl)
    {
        Id = source.Id.ToString();
        Title = title;
        CoverUrl = coverUrl;
        Source = source;
    }

    /// <summary>The AniList id as text, the key lists store anime under.</summary>
    public string Id { get; }

    public string Title { get; }

    public string? CoverUrl { get; }

    public AniMedia? Source { get; }

    public ImageSource? Cover
    {
        get => _cover;
        set { _cover = value; Raise(nameof(Cover)); }
    }

    public string? ListName
    {
        get => _listName;
        set
        {
            if (_listName == value) return;
            _listName = value;
            Raise(nameof(ListName));
            Raise(nameof(InList));
        }
    }

    public bool InList => _listName is not null;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
