/*
 * Exposes whether anonymous data may be shared, plus settings initialization and on/off switches.
 */
namespace CameraStation.OnlineInstaller.Telemetering;

internal interface ITelemetryConfigurationService
{
   bool MayShareAnonymousData { get; }

   void InitializeSettings();
   void Enable();
   void Disable();
}
