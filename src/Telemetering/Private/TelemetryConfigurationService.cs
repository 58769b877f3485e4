namespace CameraStation.OnlineInstaller.Telemetering.Private;

/// <summary>
/// The stored setting is read once. Enable and Disable change the choice for this run only; the
/// installer hands it on to msiexec.
/// </summary>
internal class TelemetryConfigurationService : ITelemetryConfigurationService
{
    private readonly ITelemetryRegistryIo telemetryRegistryIo;

    public TelemetryConfigurationService(ITelemetryRegistryIo telemetryRegistryIo)
    {
        this.telemetryRegistryIo = telemetryRegistryIo;
    }

    public bool MayShareAnonymousData { get; private set; }

    public void InitializeSettings()
    {
        MayShareAnonymousData = telemetryRegistryIo.GetTelemetryEnabled();
    }

    public void Enable()
    {
        MayShareAnonymousData = true;
    }

    public void Disable()
    {
        MayShareAnonymousData = false;
    }
}
