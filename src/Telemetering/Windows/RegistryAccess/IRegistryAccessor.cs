/*
 * Reads typed registry values by address string and writes strings or integers; integer and
 * boolean reads are nullable, or take a default.
 */
namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess;

internal interface IRegistryAccessor
{
   string GetString(string valueAddress);
   int? GetInteger(string valueAddress);
   bool? GetBoolean(string valueAddress);
   bool GetBoolean(string valueAddress, bool defaultValue);

   void Set(string valueAddress, string value);
   void Set(string valueAddress, int value);
}
