/*
 * Supplies the base registry paths for server and client settings.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess;

internal interface IKnownRegistryPaths
{
   string ServerBasePath { get; }
   string ClientBasePath { get; }
}
