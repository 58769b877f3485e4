/*
 * Reads and writes the telemetry user ID, its generation number and the data-sharing opt-in in the
 * registry. Each RegistryLocation maps to an accessor: Server uses the factory's CreateLocal with
 * the server base path, and Client uses CreateCurrentUser with the client base path. Every call
 * creates a new accessor, and nothing is cached.
 */
using Axis.Core.Contracts;
using CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess;

namespace CameraStation.OnlineInstaller.Telemetering.Private;

internal sealed class TelemetryRegistryIo : ITelemetryRegistryIo
{
    private readonly IKnownRegistryPaths knownRegistryPaths;
    private readonly IRegistryAccessorFactory registryAccessorFactory;

    public TelemetryRegistryIo(IKnownRegistryPaths knownRegistryPaths,
        IRegistryAccessorFactory registryAccessorFactory)
    {
        this.knownRegistryPaths = knownRegistryPaths;
        this.registryAccessorFactory = registryAccessorFactory;
    }

    public string GetUserId(RegistryLocation registryLocation)
        => CreateRegistryAccessor(registryLocation).GetString(RegistryValueName.UserId);

    public int? GetUserIdGeneration(RegistryLocation registryLocation)
        => CreateRegistryAccessor(registryLocation).GetInteger(RegistryValueName.UserIdGeneration);

    public void SetUserId(RegistryLocation registryLocation, string value)
        => CreateRegistryAccessor(registryLocation).Set(RegistryValueName.UserId, value);

    public void SetUserIdGeneration(RegistryLocation registryLocation, int value)
        => CreateRegistryAccessor(registryLocation).Set(RegistryValueName.UserIdGeneration, value);

    /// <summary>
    /// The client setting takes precedence. The server value is read only when the client value
    /// comes back null, with true passed to GetBoolean as its fallback.
    /// </summary>
    public bool GetTelemetryEnabled()
    {
        bool? telemetryEnabled = CreateRegistryAccessor(RegistryLocation.Client)
            .GetBoolean(RegistryValueName.MayShareAnonymousData);

        if (telemetryEnabled == null)
        {
            return CreateRegistryAccessor(RegistryLocation.Server)
                .GetBoolean(RegistryValueName.MayShareAnonymousData, true);
        }

        return telemetryEnabled.Value;
    }

    /// <summary>
    /// Any value other than Server or Client, such as an int cast to the enum, throws the assertion
    /// exception.
    /// </summary>
    private IRegistryAccessor CreateRegistryAccessor(RegistryLocation registryLocation)
    {
        switch (registryLocation)
        {
            case RegistryLocation.Server:
                return registryAccessorFactory.CreateLocal(knownRegistryPaths.ServerBasePath);
            case RegistryLocation.Client:
                return registryAccessorFactory.CreateCurrentUser(knownRegistryPaths.ClientBasePath);
            default:
                throw Asserter.FailException("Unknown product type");
        }
    }

    /// <summary>
    /// Value names shared by the getters and setters, so reads and writes always reach the same
    /// entries.
    /// </summary>
    private static class RegistryValueName
    {
        public const string MayShareAnonymousData = "Telemetry.MayShareAnonymousData";
        public const string UserId = "Telemetry.UserId";
        public const string UserIdGeneration = "Telemetry.UserIdGeneration";
    }
}
