/*
 * Wraps a disposable registry key, reading values by name and writing them with an explicit
 * RegistryValueKind.
 */
using System;

using Microsoft.Win32;

namespace CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess;

internal interface IRegistryKeyWrapper : IDisposable
{
   object GetValue(string keyName);
   void SetValue(string keyName, object value, RegistryValueKind valueKind);
}
