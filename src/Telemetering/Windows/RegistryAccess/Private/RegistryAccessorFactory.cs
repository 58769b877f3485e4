/*
 * Builds registry accessors for one key path, under either the local machine hive or the current
 * user hive.
 */
using Microsoft.Win32;

namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess.Private;

internal class RegistryAccessorFactory : IRegistryAccessorFactory
{
    public IRegistryAccessor CreateLocal(string path) => new RegistryAccessor(RegistryHive.LocalMachine, path);

    public IRegistryAccessor CreateCurrentUser(string path) => new RegistryAccessor(RegistryHive.CurrentUser, path);
}
