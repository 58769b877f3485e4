/*
 * Avalonia window that loads its XAML layout and, when it starts closing, runs the bound view
 * model's cancel command, so closing the window counts as cancelling.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System.ComponentModel;

namespace CameraStation.OnlineInstaller.InstallerWizard;

internal partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        Closing += MainWindow_Closing;

    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Without a MainWindowViewModel as DataContext, the window closes and no command runs.
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.CancelCommand.Execute(null);
        }
    }


}
