namespace Sordle.Core.Models;

/// <summary>
/// A user-curated list of manga or anime titles.
/// </summary>
public sealed class UserList
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public MediaKind Kind { get; set; }
    /// <summary>
    /// Marks a list made by the app rather than the user.
    /// </summary>
    public bool IsDefault { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Starts empty, never null.
    /// </summary>
    public List<UserListEntry> Entries { get; set; } = [];
}
