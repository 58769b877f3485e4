using System;

namespace CameraStation.OnlineInstaller.InstallerWizard.Exceptions;

/// <summary>
/// Represents an exception that is thrown when there's insufficient disk space.
/// </summary>
internal class InsufficientDiskSpaceException : Exception
{
    public long RequiredDiskSpace { get; }

    public long AvailableDiskSpace { get; }

    /// <summary>
    /// Both figures are stored so handlers can report the shortfall without parsing the message.
    /// </summary>
    public InsufficientDiskSpaceException(string message, long requiredDiskSpace, long availableDiskSpace) : base(message)
    {
        RequiredDiskSpace = requiredDiskSpace;
        AvailableDiskSpace = availableDiskSpace;
    }
}
