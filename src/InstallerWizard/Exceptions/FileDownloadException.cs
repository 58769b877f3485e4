using System;

namespace CameraStation.OnlineInstaller.InstallerWizard.Exceptions;

/// <summary>
/// Represents an exception that is thrown when there is a problem with a file download.
/// </summary>
internal class FileDownloadException : Exception
{
    public FileDownloadException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying file system or network error as the inner exception.
    /// </summary>
    public FileDownloadException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
