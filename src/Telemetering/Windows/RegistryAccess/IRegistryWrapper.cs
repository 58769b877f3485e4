/*
 * Opens, creates, or creates protected registry keys by hive, view and name, returning disposable
 * wrappers; opening is read-only unless writable is passed as true.
 */
using Microsoft.Win32;

namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess;

internal interface IRegistryWrapper
{
   IRegistryKeyWrapper OpenRegistryKey(RegistryHive registryHive, RegistryView registryView, string keyName, bool writable = false);

   IRegistryKeyWrapper CreateRegistryKey(RegistryHive registryHive, RegistryView registryView, string keyName);

   IRegistryKeyWrapper CreateProtectedRegistryKey(RegistryHive registryHive, RegistryView registryView, string keyName);
}
