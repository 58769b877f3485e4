using System.Collections.Generic;

namespace CameraStation.OnlineInstaller.Telemetering;

/// <summary>
/// The properties of one telemetry report, at most one value for each property.
/// </summary>
internal class TelemetryProperties : Dictionary<TelemetryProperty, TelemetryPropertyValue>
{
}
