/*
 * Holds event name strings, each equal to the name of its own constant.
 */
namespace CameraStation.OnlineInstaller.Telemetering;

internal static class TelemetryConstants
{
   public const string TelemetryTrackIdChanged = "TelemetryTrackIdChanged";
   public const string InstallerCompleted = "InstallerCompleted";
}
