using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CameraStation.OnlineInstaller.Telemetering;

namespace CameraStation.OnlineInstaller.InstallerWizard;

internal partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = CreateMainWindowViewModel(desktop.Args ?? []);
            desktop.MainWindow = new MainWindow { DataContext = viewModel };
            desktop.Exit += (_, _) => viewModel.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The view model reads the track and the telemetry consent as soon as it is created, so both
    /// are set up first.
    /// </summary>
    internal static MainWindowViewModel CreateMainWindowViewModel(string[] args)
    {
        StartupArguments.Parse(args);
        Telemetry.Initialize();
        return new MainWindowViewModel();
    }
}
