using Microsoft.Win32;

namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess.Private;

/// <summary>
/// A value address is the name of a value under the accessor's key path. A missing key or value
/// reads as null, and a boolean is stored as a DWORD where non-zero is true.
/// </summary>
internal class RegistryAccessor : IRegistryAccessor
{
    private readonly RegistryHive registryHive;
    private readonly string path;

    public RegistryAccessor(RegistryHive registryHive, string path)
    {
        this.registryHive = registryHive;
        this.path = path;
    }

    public string GetString(string valueAddress) => GetValue(valueAddress) as string;

    public int? GetInteger(string valueAddress) => GetValue(valueAddress) as int?;

    public bool? GetBoolean(string valueAddress) => GetInteger(valueAddress) is int value ? value != 0 : null;

    public bool GetBoolean(string valueAddress, bool defaultValue) => GetBoolean(valueAddress) ?? defaultValue;

    public void Set(string valueAddress, string value) => SetValue(valueAddress, value, RegistryValueKind.String);

    public void Set(string valueAddress, int value) => SetValue(valueAddress, value, RegistryValueKind.DWord);

    private object GetValue(string valueName)
    {
        using var baseKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default);
        using var key = baseKey.OpenSubKey(path);
        return key?.GetValue(valueName);
    }

    private void SetValue(string valueName, object value, RegistryValueKind valueKind)
    {
        using var baseKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default);
        using var key = baseKey.CreateSubKey(path);
        key.SetValue(valueName, value, valueKind);
    }
}
