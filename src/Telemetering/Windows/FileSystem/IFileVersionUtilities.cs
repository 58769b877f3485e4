/*
 * Gives version information for the current process's main module file.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Windows.FileSystem;

internal interface IFileVersionUtilities
{
   IFileVersionInfo GetInfoForCurrentProcessMainModule();
}
