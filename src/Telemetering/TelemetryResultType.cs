/*
 * Lists outcomes a telemetry result can report, including an MSI-specific abort.
 */
namespace CameraStation.OnlineInstaller.Telemetering;

internal enum TelemetryResultType
{
   Completed,
   Aborted,
   Failed,
   MsiAborted,
}
