/*
 * Exposes whether the running build is a debug build, behind a replaceable interface.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Environments;

internal interface IBuildConfiguration
{
   bool IsDebug();
}
