namespace Sordle.Services;

/// <summary>
/// Count of library series with a new chapter; raises <see cref="Changed"/> when it moves.
/// </summary>
public sealed class NewChapterTracker
{
    public int Count { get; private set; }

    public event Action? Changed;

    public void Set(int count)
    {
        // Repeating the current count is ignored, so Changed fires only on real changes.
        if (Count == count) return;
        Count = count;
        Changed?.Invoke();
    }
}
