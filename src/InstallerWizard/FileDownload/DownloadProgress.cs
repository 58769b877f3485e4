namespace CameraStation.OnlineInstaller.InstallerWizard.FileDownload;

/// <summary>
/// Represents the progress of a download operation.
/// </summary>
internal readonly struct DownloadProgress(long bytesReceived, long totalBytesToReceive)
{
    /// <summary>
    /// Gets the number of bytes received so far during the download.
    /// </summary>
    public long BytesReceived { get; } = bytesReceived;

    /// <summary>
    /// Gets the total number of bytes to be received during the download.
    /// </summary>
    public long TotalBytesToReceive { get; } = totalBytesToReceive;

    /// <summary>
    /// Gets the progress of the download operation as a percentage.
    /// </summary>
    public double ProgressPercentage => (double)BytesReceived / TotalBytesToReceive;

}
