using Sordle.Core.Models;
using Sordle.Core.Sources;

namespace Sordle.Api.Sources;

/// <summary>How one source performed in a gap fill — its chosen row, if it has one.</summary>
/// <param name="Unavailable">
/// <list type="bullet">
///   <item><c>true</c> — the source tried and failed.</item>
///   <item><c>false</c> — the source responded normally.</item>
/// </list>
/// </param>
public sealed record SourceStatus(
    IMangaSource Source,
    SourceLink? Link,
    bool Unavailable,
    string? Error,
    int FilledCount);

/// <summary>The outcome of a gap fill — what was adopted, and the status of every source.</summary>
/// <param name="Filled">Chapters adopted in place of the unavailable ones.</param>
/// <param name="Sources">The status of every source, with what it contributed.</param>
public sealed record GapFillResult(
    IReadOnlyList<SourceChapter> Filled,
    IReadOnlyList<SourceStatus> Sources);
