/*
 * Exposes a file's product version and product name, either of which may be null.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Windows.FileSystem;

using JetBrains.Annotations;

internal interface IFileVersionInfo
{
   [CanBeNull]
   string ProductVersion { get; }

   [CanBeNull]
   string ProductName { get; }
}
