/*
 * Supplies the current deployment environment behind a replaceable interface.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Environments;

internal interface IDeploymentEnvironmentProvider
{
   DeploymentEnvironment GetDeploymentEnvironment();
}
