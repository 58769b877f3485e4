/*
 * Exposes the product version and product name of a wrapped FileVersionInfo through
 * IFileVersionInfo, reading them on each access.
 */
using System.Diagnostics;

namespace CameraStation.OnlineInstaller.Telemetering.Windows.FileSystem.Private;

internal class FileVersionInfoWrapper : IFileVersionInfo
{
    private readonly FileVersionInfo fileVersionInfo;

    public FileVersionInfoWrapper(FileVersionInfo fileVersionInfo)
    {
        this.fileVersionInfo = fileVersionInfo;
    }

    public string ProductVersion => fileVersionInfo.ProductVersion;

    public string ProductName => fileVersionInfo.ProductName;
}
