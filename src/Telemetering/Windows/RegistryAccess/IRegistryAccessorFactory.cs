/*
 * Builds registry accessors for a given path, either local or current-user scoped.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess;

internal interface IRegistryAccessorFactory
{
   IRegistryAccessor CreateLocal(string path);
   IRegistryAccessor CreateCurrentUser(string path);
}
