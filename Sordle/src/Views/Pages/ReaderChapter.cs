using Sordle.Core.Sources;

namespace Sordle.Views.Pages;

/// <summary>
/// One chapter entry for the reader, pre-formatted with its display label and optional number.
/// </summary>
public sealed record ReaderChapter(ChapterRef Ref, string Label, double? Number);
