namespace Sordle.Updates;

/// <summary>What one update check found: the outcome, the offered release when one is newer, or why it failed.</summary>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, UpdateInfo? Update, string? Error);
