using System.Text.Json.Serialization;

namespace CameraStation.OnlineInstaller.InstallerWizard.AxUpdate.Json;

/// <summary>
/// Source-generated type info for reading the manifest that AxUpdateLite prints.
/// </summary>
[JsonSerializable(typeof(SetupManifest))]
internal partial class SetupManifestJsonContext : JsonSerializerContext
{
}
