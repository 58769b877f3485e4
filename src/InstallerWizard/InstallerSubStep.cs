/*
 * Names finer phases within a step for verifying, unpacking and running, plus None.
 */
namespace CameraStation.OnlineInstaller.InstallerWizard;

internal enum InstallerSubStep
{
   None,
   DownloadVerifying,
   DownloadUnpacking,
   InstallerVerifying,
   InstallerRunning,
}
