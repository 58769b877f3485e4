/*
 * Combines a registry path and a value name into a RegistryValueAddress.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess;

internal interface IRegistryValueAddressParser
{
   RegistryValueAddress Parse(string registryPath, string valueName);
}
