namespace Sordle.Core.Sources;

/// <summary>
/// A reference to one chapter on its source site: the source registration
/// key plus the chapter id, and optionally the chapter's URL.
/// </summary>
public sealed record ChapterRef(
    string SourceKey,
    string SourceChapterId,
    string? Url = null);
