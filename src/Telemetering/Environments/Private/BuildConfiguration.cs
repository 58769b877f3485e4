/*
 * Reports every build as non-debug: IsDebug always returns false.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Environments.Private;

internal class BuildConfiguration : IBuildConfiguration
{
    public bool IsDebug()
    {
        return false;
    }
}
