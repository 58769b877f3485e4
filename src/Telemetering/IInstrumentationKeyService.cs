/*
 * Maps a deployment environment to the instrumentation key string used for telemetry.
 */
using CameraStation.OnlineInstaller.Telemetering.Environments;

namespace CameraStation.OnlineInstaller.Telemetering;

internal interface IInstrumentationKeyService
{
   string GetInstrumentationKey(DeploymentEnvironment deploymentEnvironment);
}
