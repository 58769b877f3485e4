namespace CameraStation.OnlineInstaller.Telemetering;

/// <summary>
/// The text of one telemetry property, made from a string implicitly.
/// </summary>
internal class TelemetryPropertyValue(string value)
{
    public string Value { get; } = value;

    public static implicit operator TelemetryPropertyValue(string value) => new(value);
}
