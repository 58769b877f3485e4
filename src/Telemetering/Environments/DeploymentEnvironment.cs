/*
 * Enumerates the three deployment environments that the telemetry code tells apart.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Environments;

internal enum DeploymentEnvironment
{
   Production,
   Development,
   Test,
}
