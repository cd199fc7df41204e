namespace Dordetix.Downloads;

/// <summary>
/// Paused and Failed are the states a download can be resumed from.
/// </summary>
public enum DownloadStatus
{
    Queued,
    Downloading,
    Verifying,
    Installing,
    Paused,
    Failed,
    Done
}
