namespace CameraStation.OnlineInstaller.Telemetering.Environments;

internal static class Build
{
   public const bool IsDebug =
#if DEBUG
    true;
#else
    false;
#endif
}
