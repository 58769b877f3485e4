using System;

namespace CameraStation.OnlineInstaller.InstallerWizard.Exceptions;

/// <summary>
/// Represents an exception that is thrown when there is a problem with file hash.
/// </summary>
internal class FileHashException : Exception
{
    /// <summary>
    /// Thrown for a missing expected hash, an unreadable stream, or a mismatch.
    /// </summary>
    public FileHashException(string message) : base(message)
    {
    }
}
