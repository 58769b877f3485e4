/*
 * Keeps the telemetry consent, the running program's product name and version, and an Application
 * Insights client in static fields shared by every caller. Initialize fills all three: consent
 * from the registry, version info from the process's main module, and a client whose connection
 * string carries the instrumentation key for the deployment environment. Event and Exception both
 * pass through Report, which adds the product name and version to the caller's properties, then
 * tracks and flushes. Initialize must run before any other member, because the others read the
 * fields it sets.
 */
using System;
using System.Collections.Generic;
using Axis.Core.Logging;
using CameraStation.OnlineInstaller.Telemetering.Environments.Private;
using CameraStation.OnlineInstaller.Telemetering.Extensions;
using CameraStation.OnlineInstaller.Telemetering.Private;
using CameraStation.OnlineInstaller.Telemetering.Windows.FileSystem;
using CameraStation.OnlineInstaller.Telemetering.Windows.FileSystem.Private;
using CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess.Private;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace CameraStation.OnlineInstaller.Telemetering;

/// <summary>
/// Reports events and exceptions while the user consents. Initialize runs once at start, before
/// the main window; without an instrumentation key no client is built and nothing is sent.
/// </summary>
internal static class Telemetry
{
    /// <summary>
    /// Null until Initialize runs, so IsEnabled, Enable and Disable need Initialize first.
    /// </summary>
    private static ITelemetryConfigurationService configurationService;
    private static IFileVersionInfo programInfo;
    /// <summary>
    /// Stays null when the key lookup or client creation throws, and Report then returns without
    /// sending.
    /// </summary>
    private static TelemetryClient client;

    public static void Initialize()
    {
        configurationService = new TelemetryConfigurationService(
            new TelemetryRegistryIo(new KnownRegistryPaths(), new RegistryAccessorFactory()));
        configurationService.InitializeSettings();

        // Read before the deployment environment, because the environment provider is given the
        // product version.
        programInfo = new FileVersionUtilities().GetInfoForCurrentProcessMainModule();
        var deploymentEnvironment = new DeploymentEnvironmentProvider(new BuildConfiguration(), programInfo.ProductVersion)
            .GetDeploymentEnvironment();
        // Reset so that a repeated Initialize whose client creation fails does not keep an earlier
        // client.
        client = null;
        try
        {
            var configuration = TelemetryConfiguration.CreateDefault();
            // Any exception from the key lookup or the configuration lands in the catch below,
            // leaving client null.
            configuration.ConnectionString = "InstrumentationKey=" +
                new InstrumentationKeyService().GetInstrumentationKey(deploymentEnvironment);
            client = new TelemetryClient(configuration);
        }
        catch (Exception e)
        {
            Log.Warn($"Telemetry is not reported: {e.Message}");
        }
    }

    public static bool IsEnabled() => configurationService.MayShareAnonymousData;

    public static void Enable() => configurationService.Enable();

    public static void Disable() => configurationService.Disable();

    public static void Event(TelemetryCategory category, string label, TelemetryProperties properties)
    {
        // The event name is the category's enum name, a dot, then the label.
        Report(properties, p => client.TrackEvent($"{category}.{label}", p));
    }

    public static void Exception(TelemetryCategory category, Exception exception, TelemetryProperties properties)
    {
        Report(properties, p => client.TrackException(exception, p));
    }

    /// <summary>
    /// Flushes at once, since the installer exits right after its last report. A failed report is
    /// logged and never thrown to the caller.
    /// </summary>
    private static void Report(TelemetryProperties properties, Action<IDictionary<string, string>> track)
    {
        // Consent is read on every report, so Disable stops later reports at once.
        if (client == null || !IsEnabled())
        {
            return;
        }

        try
        {
            // The caller's properties are extended with the product name and program version
            // before tracking, so every report carries both.
            track(properties.AsTuple()
                .With(TelemetryProperty.ProductName, programInfo.ProductName)
                .With(TelemetryProperty.ProgramVersion, programInfo.ProductVersion)
                .ToStringDictionary());
            client.Flush();
        }
        catch (Exception e)
        {
            Log.Warn($"Telemetry report failed: {e.Message}");
        }
    }
}
