/*
 * Reads the version resource of the current process's executable and wraps it; the Process object
 * is disposed once the path is read.
 */
using System.Diagnostics;

namespace CameraStation.OnlineInstaller.Telemetering.Windows.FileSystem.Private;

internal class FileVersionUtilities : IFileVersionUtilities
{
    public IFileVersionInfo GetInfoForCurrentProcessMainModule()
    {
        using var process = Process.GetCurrentProcess();
        return new FileVersionInfoWrapper(FileVersionInfo.GetVersionInfo(process.MainModule!.FileName));
    }
}
