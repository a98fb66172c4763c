using Sordle.Core.Models;

namespace Sordle.Core.Lists;

/// <summary>
/// Persistence for user-curated lists.
/// </summary>
public interface IListStore
{
    /// <summary>
    /// Creates the default lists when absent, so repeated calls add nothing.
    /// </summary>
    Task EnsureDefaultListsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<UserList>> GetListsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the created list with its new id.
    /// </summary>
    Task<UserList> CreateListAsync(
        string name,
        MediaKind kind,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns <c>false</c> when the title was already in the list,
    /// <c>true</c> when a new entry was created.
    /// </summary>
    Task<bool> AddEntryAsync(
        int listId,
        MediaSource source,
        string sourceId,
        string title,
        string? coverFileName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the list's entries with it.
    /// </summary>
    Task DeleteListAsync(int listId, CancellationToken cancellationToken = default);

    Task RemoveEntryAsync(int entryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves an entry to another list; its kind must match the target list.
    /// </summary>
    Task MoveEntryAsync(int entryId, int targetListId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the titles already saved across the lists of the given kind.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> GetTrackedTitlesAsync(
        MediaKind kind,
        CancellationToken cancellationToken = default);
}
