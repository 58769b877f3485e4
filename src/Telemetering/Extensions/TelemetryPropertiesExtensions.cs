/*
 * Converts telemetry property pairs to tuples, appends a property, and flattens the sequence into
 * string keys and values. Each step stays a lazy LINQ projection until ToStringDictionary runs.
 */
using System.Collections.Generic;
using System.Linq;

namespace CameraStation.OnlineInstaller.Telemetering.Extensions;

internal static class TelemetryPropertiesExtensions
{
    public static IEnumerable<(TelemetryProperty, TelemetryPropertyValue)> AsTuple(
        this IEnumerable<KeyValuePair<TelemetryProperty, TelemetryPropertyValue>> properties)
    {
        return properties.Select(x => (x.Key, x.Value));
    }

    public static IEnumerable<(TelemetryProperty, TelemetryPropertyValue)> With(
        this IEnumerable<(TelemetryProperty, TelemetryPropertyValue)> properties,
        TelemetryProperty property, TelemetryPropertyValue value)
    {
        return properties.Append((property, value));
    }

    /// <summary>
    /// Keys come from each property's ToString, so a property added twice, for example through
    /// With, makes ToDictionary throw ArgumentException.
    /// </summary>
    public static IDictionary<string, string> ToStringDictionary(
        this IEnumerable<(TelemetryProperty, TelemetryPropertyValue)> properties)
    {
        return properties.ToDictionary(x => x.Item1.ToString(), x => x.Item2.Value);
    }
}
