using System;

namespace Sordle.Core.Sources;

/// <summary>
/// Capability flags forming the small contract every source provider declares
/// up front.
/// </summary>
/// <remarks>
/// Flags are explicitly bit-positioned and never renumbered.
/// </remarks>
[Flags]
public enum SourceCapabilities
{
    /// <summary>
    /// Zero means the source declares no capability; test flags with a bitwise AND, since
    /// HasFlag(None) is always true.
    /// </summary>
    None = 0,

    /// <summary>Free-text query against the source.</summary>
    Search = 1 << 0,

    /// <summary>Chapters under a title.</summary>
    Chapters = 1 << 1,

    /// <summary>
    /// Page-image URLs tied to a chapter.
    /// </summary>
    Pages = 1 << 2,

    /// <summary>
    /// The source exposes a human-readable page on the source itself that the
    /// app can hand off to when <see cref="Pages"/> is missing.
    /// </summary>
    LinkOut = 1 << 3,
}
