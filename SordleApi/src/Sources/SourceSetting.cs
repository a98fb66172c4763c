namespace Sordle.Api.Sources;

/// <summary>Whether one registered source is asked for missing chapters, and where it stands in the order.</summary>
/// <param name="Key">The source's registration key.</param>
/// <param name="Enabled">True when the gap filler asks this source.</param>
/// <param name="Order">Position in the order sources are asked in, 0 first.</param>
public sealed record SourceSetting(string Key, bool Enabled, int Order);
