// Stand-in for the Windows registry, which .NET does not offer on this OS: only the members of
// Microsoft.Win32.RegistryKey that RegistryAccessor calls. A key is a folder and a value is a small
// file holding its kind on the first line and its text after it, all under the folder that the
// environment variable REGISTRY_STUB_DIR names (default: ~/.registry-stub). The app compiles this
// file in only where the build OS is not Windows.
using System;
using System.Globalization;
using System.IO;

namespace Microsoft.Win32;

public sealed class RegistryKey : IDisposable
{
    private readonly string directory;

    private RegistryKey(string directory)
    {
        this.directory = directory;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
    {
        string root = Environment.GetEnvironmentVariable("REGISTRY_STUB_DIR");
        if (string.IsNullOrEmpty(root))
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry-stub");
        }

        return new RegistryKey(Path.Combine(root, hKey.ToString()));
    }

    /// <summary>
    /// Null when the key does not exist.
    /// </summary>
    public RegistryKey OpenSubKey(string name)
    {
        string path = SubKeyPath(name);
        return Directory.Exists(path) ? new RegistryKey(path) : null;
    }

    public RegistryKey CreateSubKey(string subkey)
    {
        return new RegistryKey(Directory.CreateDirectory(SubKeyPath(subkey)).FullName);
    }

    /// <summary>
    /// Null when the value does not exist; a DWord reads as an int, anything else as its text.
    /// </summary>
    public object GetValue(string name)
    {
        string path = Path.Combine(directory, name);
        if (!File.Exists(path))
        {
            return null;
        }

        string[] kindAndText = File.ReadAllText(path).Split('\n', 2);
        string text = kindAndText.Length > 1 ? kindAndText[1] : string.Empty;
        return Enum.Parse<RegistryValueKind>(kindAndText[0].Trim()) == RegistryValueKind.DWord
            ? int.Parse(text.Trim(), CultureInfo.InvariantCulture)
            : text;
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        File.WriteAllText(Path.Combine(directory, name), $"{valueKind}\n{Convert.ToString(value, CultureInfo.InvariantCulture)}");
    }

    public void Dispose()
    {
    }

    private string SubKeyPath(string name) => Path.Combine([directory, .. name.Split('\\')]);
}
