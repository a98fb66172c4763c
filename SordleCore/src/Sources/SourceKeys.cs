namespace Sordle.Core.Sources;

/// <summary>
/// Canonical source-name strings used wherever a source needs to be
/// identified. Pulled out so a typo can't quietly produce mismatched keys
/// and every consumer agrees on the spelling.
/// </summary>
public static class SourceKeys
{
    /// <summary>
    /// These values are compared as exact strings, so changing one breaks matching against keys
    /// already in use.
    /// </summary>
    public const string MangaDex = "mangadex";
    public const string Toonily = "toonily";
    public const string MangaFire = "mangafire";
    public const string Toomics = "toomics";
}
