namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess;

/// <summary>
/// The key path and the value name of one registry value.
/// </summary>
internal record RegistryValueAddress(string KeyPath, string ValueName);
