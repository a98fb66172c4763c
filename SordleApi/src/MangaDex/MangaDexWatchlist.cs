/*
 * Records holding plain counts from watchlist imports and pulls.
 */
namespace Sordle.Api.MangaDex;

public sealed record ImportProgress(int Seen, int Total, int Added, int Skipped);

public sealed record ImportResult(int Added, int Skipped, int Unmapped);

public sealed record PullResult(int TitlesChecked, int TitlesAdvanced);
