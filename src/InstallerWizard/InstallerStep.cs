/*
 * Names the wizard's stages, from initializing and welcome through downloading, pausing and
 * installing, to failure, success or cancellation.
 */
namespace CameraStation.OnlineInstaller.InstallerWizard;

internal enum InstallerStep
{
   Initializing,
   Welcome,
   ApplicationDownloading,
   ApplicationDownloadingPaused,
   ApplicationInstalling,
   ApplicationFailed,
   Success,
   Cancelled,
}
