namespace Sordle.Updates;

/// <summary>A release the update feed offers: its version, installer address, installer hash and notes.</summary>
public sealed record UpdateInfo(Version Version, string Url, string? Sha256, string? Notes);
