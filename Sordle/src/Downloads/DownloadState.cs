namespace Sordle.Downloads;

/// <summary>Lifecycle state of a chapter download tracked by the download manager.</summary>
public enum DownloadState
{
    /// <summary>Waiting for a download slot.</summary>
    Queued,

    /// <summary>Pages are being fetched.</summary>
    Downloading,

    /// <summary>The chapter archive was written to disk.</summary>
    Completed,

    /// <summary>The download stopped with an error.</summary>
    Failed,

    /// <summary>The download was cancelled before it finished.</summary>
    Cancelled
}
