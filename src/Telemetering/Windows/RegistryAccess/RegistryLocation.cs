/*
 * Selects the server or client side for telemetry registry reads and writes.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess;

internal enum RegistryLocation
{
   Server,
   Client,
}
