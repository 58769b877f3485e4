/*
 * Target type for the manifest JSON that the update tool prints; the caller reads the download
 * URL, file name, SHA-512 hash and display fields from the nested Custom data.
 */
using System;
using System.Text.Json.Serialization;

namespace CameraStation.OnlineInstaller.InstallerWizard.AxUpdate.Json;

/// <summary>
/// Represents a manifest containing setup information.
/// </summary>
internal class SetupManifest
{
    /// <summary>
    /// JsonRequired makes a JSON object without Custom fail with JsonException, which the caller
    /// treats as output that is not a manifest.
    /// </summary>
    [JsonRequired]
    public CustomData Custom { get; set; } = null!;

    public string? Name { get; set; }

    public long Length { get; set; }

    public class CustomData
    {
        public string? AppId { get; set; }

        public string? AppName { get; set; }

        public string? Architecture { get; set; }

        public string[]? Args { get; set; }

        public Uri? DownloadUrl { get; set; }

        public string? Executable { get; set; }

        public string? FileName { get; set; }

        public string? GroupName { get; set; }

        public long Length { get; set; }

        public string? Os { get; set; }

        public DateTime ReleaseTimestamp { get; set; }

        public string? Sha512 { get; set; }

        public string? Track { get; set; }

        public string? Version { get; set; }
    }
}
