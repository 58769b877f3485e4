/*
 * Mutable holder that pairs a set of telemetry properties with a category and a label.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Models;

internal class TelemetryRecord
{
    public TelemetryProperties Properties { get; set; }

    public TelemetryCategory Category { get; set; }

    public string Label { get; set; }
}
