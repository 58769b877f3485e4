/*
 * Groups telemetry under program, installer initialization, and download-and-install areas.
 */
namespace CameraStation.OnlineInstaller.Telemetering;

internal enum TelemetryCategory
{
   Program,
   InstallerInitialize,
   DownloadAndInstall,
}
