namespace Sordle.Updates;

/// <summary>Result categories for a release update check.</summary>
public enum UpdateCheckOutcome
{
    /// <summary>The running build is the latest release.</summary>
    UpToDate,

    /// <summary>A newer release exists.</summary>
    Available,

    /// <summary>The check could not complete or did not understand the response.</summary>
    Failed
}
