/*
 * Lists the kinds of detail an installer error carries, with None as zero.
 */
namespace CameraStation.OnlineInstaller.InstallerWizard;

internal enum InstallerErrorDetail
{
   None = 0,
   ManifestError,
   ManifestRetrievalError,
   InsufficientDiskSpace,
   FileValidationError,
}
