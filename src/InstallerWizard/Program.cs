/*
 * Entry point that starts the Avalonia desktop app with platform detection, the Inter font and
 * trace logging of warnings and above.
 */
using System;
using Avalonia;
using Avalonia.Logging;

namespace CameraStation.OnlineInstaller.InstallerWizard;

internal class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
