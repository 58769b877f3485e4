/*
 * Reads and writes the telemetry user id and its nullable generation number for each registry
 * location; the enabled flag is read without a location.
 */
using CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess;

namespace CameraStation.OnlineInstaller.Telemetering;

internal interface ITelemetryRegistryIo
{
   string GetUserId(RegistryLocation registryLocation);

   int? GetUserIdGeneration(RegistryLocation registryLocation);

   void SetUserId(RegistryLocation registryLocation, string value);

   void SetUserIdGeneration(RegistryLocation registryLocation, int value);

   bool GetTelemetryEnabled();
}
