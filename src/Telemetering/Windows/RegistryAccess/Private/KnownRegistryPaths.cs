/*
 * Supplies the fixed server and client key paths, both taken relative to the hive an accessor
 * uses.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess.Private;

internal class KnownRegistryPaths : IKnownRegistryPaths
{
    public string ServerBasePath => @"SOFTWARE\CameraStation\Server";

    public string ClientBasePath => @"SOFTWARE\CameraStation\Client";
}
