/*
 * Lists property keys attached to telemetry records, from log context, product and version info to
 * download, certificate, file, manifest and disk-space details.
 */
namespace CameraStation.OnlineInstaller.Telemetering
{
   internal enum TelemetryProperty
   {
      LogContext,

      ProductName,
      ProgramVersion,

      UserIdGeneration,
      PreviousTrackId,
      SessionParseId,

      InstallationResult,
      DownloadDuration,
      DownloadRetries,

      CertificateErrorFlags,
      FileName,

      ManifestElement,
      AxUpdateLiteOutput,
      RequiredDiskSpace,
      AvailableDiskSpace,
   }
}
