/*
 * Decides the deployment environment once, at construction, from the build configuration and
 * product version. Every call then returns that cached value.
 */
using System;
using Axis.Core.DependencyInjection;

namespace CameraStation.OnlineInstaller.Telemetering.Environments.Private;

[SingleInstance]
internal class DeploymentEnvironmentProvider : IDeploymentEnvironmentProvider
{
    private readonly IBuildConfiguration buildConfiguration;
    private readonly DeploymentEnvironment deploymentEnvironment;

    public DeploymentEnvironmentProvider(IBuildConfiguration buildConfiguration, string productVersion)
    {
        this.buildConfiguration = buildConfiguration;
        deploymentEnvironment = DetermineDeploymentEnvironment(productVersion);
    }

    public DeploymentEnvironment GetDeploymentEnvironment()
    {
        return deploymentEnvironment;
    }

    /// <summary>
    /// A debug build gives Development. Otherwise a parsable version with a nonzero major gives
    /// Production, and anything else gives Test. For example, "2.1" gives Production, while
    /// "0.9.1", "abc" or a bare "5" give Test, since Version needs at least major.minor.
    /// </summary>
    private DeploymentEnvironment DetermineDeploymentEnvironment(string productVersion)
    {
        if (buildConfiguration.IsDebug())
        {
            return DeploymentEnvironment.Development;
        }

        if (Version.TryParse(productVersion, out Version version) &&
            version.Major != 0)
        {
            return DeploymentEnvironment.Production;
        }

        return DeploymentEnvironment.Test;
    }
}
