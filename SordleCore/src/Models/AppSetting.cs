namespace Sordle.Core.Models;

/// <summary>
/// A single app-level setting stored as a key/value pair.
/// </summary>
public sealed class AppSetting
{
    /// <summary>
    /// Matched exactly as stored; no normalisation is applied here.
    /// </summary>
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
