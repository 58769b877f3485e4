using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using CameraStation.OnlineInstaller.InstallerWizard;

namespace CameraStation.OnlineInstaller.Tests;

/// <summary>
/// Runs the installer as Program.Main does, on Avalonia's headless platform, in a process of its
/// own, since Avalonia starts once a process. The first argument names the button (Next or Close)
/// to press once, as soon as the view model lets the user proceed; the rest is the installer's
/// command line.
/// </summary>
public static class HeadlessProgram
{
    public static int Main(string[] args)
    {
        return InstallerWizard.Program.BuildAvaloniaApp()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .AfterSetup(builder =>
            {
                var desktop = (IClassicDesktopStyleApplicationLifetime)builder.Instance!.ApplicationLifetime!;
                desktop.Startup += (_, _) =>
                {
                    var viewModel = (MainWindowViewModel)desktop.MainWindow!.DataContext!;
                    var button = args[0] == "Next" ? viewModel.NextCommand : viewModel.CloseCommand;
                    var pressed = false;
                    void PressWhenReady()
                    {
                        lock (viewModel)
                        {
                            if (viewModel.CanProceed && !pressed)
                            {
                                pressed = true;
                                Dispatcher.UIThread.Post(() => button.Execute(null));
                            }
                        }
                    }

                    viewModel.PropertyChanged += (_, _) => PressWhenReady();
                    PressWhenReady();
                };
            })
            .StartWithClassicDesktopLifetime(args[1..]);
    }

    /// <summary>
    /// Runs the installer in a child process and returns its exit code.
    /// </summary>
    public static int Run(string button, string track, string? msiexecExitCode = null)
    {
        var startInfo = new ProcessStartInfo("dotnet") { ArgumentList = { typeof(HeadlessProgram).Assembly.Location, button, "--track", track } };
        startInfo.Environment["MSIEXEC_EXIT_CODE"] = msiexecExitCode;
        using var process = Process.Start(startInfo)!;
        Xunit.Assert.True(process.WaitForExit(60_000), "the installer did not exit");
        return process.ExitCode;
    }
}
