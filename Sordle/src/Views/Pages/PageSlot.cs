using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Sordle.Core.Sources;

namespace Sordle.Views.Pages;

/// <summary>One page's row in the reader: its image, loading state and failure state raise
/// change notifications in place, so a load that lands re-dresses only this row.</summary>
public sealed class PageSlot : INotifyPropertyChanged
{
    private ImageSource? _image;
    private bool _isLoading;
    private bool _failed;

    public PageSlot(int index, SourcePage page)
    {
        Index = index;
        Page = page;
    }

    public int Index { get; }

    public SourcePage Page { get; set; }

    /// <summary>The in-flight fetch for this slot, if any. <c>null</c> when idle or after release.</summary>
    internal Task? LoadTask { get; set; }

    public ImageSource? Image
    {
        get => _image;
        set => Set(ref _image, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            // PlaceholderText has no setter of its own, so it only refreshes when Failed or
            // IsLoading actually flips.
            if (Set(ref _isLoading, value))
                OnPropertyChanged(nameof(PlaceholderText));
        }
    }

    public bool Failed
    {
        get => _failed;
        set
        {
            if (Set(ref _failed, value))
                OnPropertyChanged(nameof(PlaceholderText));
        }
    }

    /// <summary>The caption shown while the page is loading or after it failed to load.</summary>
    public string PlaceholderText => Failed
        ? $"Page {Index + 1} couldn't load."
        : $"Loading page {Index + 1}…";

    /// <summary>Sheds the held image and the pending fetch, and clears the failure state.</summary>
    public void Release()
    {
        Image = null;
        // Clearing LoadTask does not cancel a fetch already running; it only drops this slot's
        // reference to it.
        LoadTask = null;
        Failed = false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values are dropped so that only an actual change raises PropertyChanged and
        // returns true; callers rely on that true to add the PlaceholderText notice.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
