/*
 * Drives the installer's main window view model through whole user flows: start, consent, install,
 * a download whose server drops, cancel, and an unknown track. Each test starts a fresh view model
 * with optional command-line arguments and waits until CanProceed turns true before it asserts, so
 * every assertion sees a settled step. Consent is read and set through the static
 * MainWindowViewModel.IsTelemetryEnabled, which all tests share. The xUnit collection attribute
 * stops these tests from running in parallel with the other tests in the same collection.
 */
using CameraStation.OnlineInstaller.InstallerWizard;
using CameraStation.OnlineInstaller.Telemetering;
using CameraStation.OnlineInstaller.Telemetering.Windows.RegistryAccess.Private;
using Xunit;
using static CameraStation.OnlineInstaller.Tests.InstallerFixture;

namespace CameraStation.OnlineInstaller.Tests;

/// <summary>
/// What the user does in the wizard, through the view model as App creates it.
/// </summary>
[Collection(nameof(InstallerFixture))]
public class InstallerWizardTests(InstallerFixture fixture)
{
    [Fact]
    public async Task Start_ShowsWelcomeWithTheActiveTracksVersion()
    {
        var viewModel = Start();
        // Straight after Start the step is still Initializing, because the welcome step is only
        // reached asynchronously.
        Assert.Equal(InstallerStep.Initializing, viewModel.CurrentInstallerStep);

        await Until(() => viewModel.CanProceed);

        Assert.Equal(InstallerStep.Welcome, viewModel.CurrentInstallerStep);
        // With no --track argument, the welcome text is expected to show the version of the active
        // track, 1.0.1.
        Assert.Contains("1.0.1", viewModel.InfoText);
        Assert.True(viewModel.ShowTelemetryCheckbox && viewModel.ShowNextButton && viewModel.ShowCloseButton);
    }

    [Fact]
    public async Task Consent_StartsFromTheStoredClientValueAndFollowsTheBox()
    {
        var client = new RegistryAccessorFactory().CreateCurrentUser(new KnownRegistryPaths().ClientBasePath);
        // Stores 0 under the current-user client path, so the view model should start with consent
        // off. The finally block writes 1 back so that later tests see consent on.
        client.Set("Telemetry.MayShareAnonymousData", 0);
        try
        {
            var viewModel = Start();
            await Until(() => viewModel.CanProceed);
            Assert.False(MainWindowViewModel.IsTelemetryEnabled);

            // Setting the static property is expected to carry through to Telemetry.IsEnabled.
            MainWindowViewModel.IsTelemetryEnabled = true;

            Assert.True(Telemetry.IsEnabled());
        }
        finally
        {
            client.Set("Telemetry.MayShareAnonymousData", 1);
        }
    }

    [Fact]
    public async Task Install_RunsMsiexecOnTheUnpackedInstallerWithTheConsent()
    {
        var viewModel = Start("--track", "beta");
        await Until(() => viewModel.CanProceed);
        // Consent is turned off before Next, so the msiexec call should carry
        // FEEDBACKPERMISSION=0.
        MainWindowViewModel.IsTelemetryEnabled = false;

        viewModel.NextCommand.Execute(null);
        await Until(() => viewModel.CanProceed);

        Assert.Equal(InstallerStep.Success, viewModel.CurrentInstallerStep);
        // The last line of the msiexec log holds the most recent call's arguments, for example "/i
        // <dir>/Setup.msi FEEDBACKPERMISSION=0". The \S+ accepts any unpacked directory that has
        // no spaces.
        Assert.Matches(@"^/i \S+/Setup\.msi FEEDBACKPERMISSION=0$", File.ReadAllLines(fixture.MsiexecLog)[^1]);
    }

    [Fact]
    public async Task Download_ShowsProgressPausesWhenTheServerDropsAndResumesWithARange()
    {
        // The returned handle is disposed when the test ends, which ties the throttled server to
        // this test only.
        using var _ = fixture.UseThrottledServer();
        var viewModel = Start("--track", "large");
        await Until(() => viewModel.CanProceed);

        viewModel.NextCommand.Execute(null);
        await Until(() => viewModel.DownloadProgress.BytesReceived > 0);
        // Progress reads "received of total", for example "4096 of 1048576". The total must be
        // positive as soon as bytes arrive.
        Assert.Matches(@"^\d+ of [1-9]\d*$", viewModel.ProgressText);
        Assert.True(viewModel.ShowProgressBar && viewModel.ShowCancelButton);

        await fixture.StopThrottledServerAsync();
        // Stopping the server mid-transfer should pause the download, with ProgressText "Error",
        // rather than fail it.
        await Until(() => viewModel.CurrentInstallerStep == InstallerStep.ApplicationDownloadingPaused);
        Assert.Equal("Error", viewModel.ProgressText);
        fixture.RestartThrottledServer();
        // After the restart the download must resume and run through to Success.
        await Until(() => viewModel.CanProceed);

        Assert.Equal(InstallerStep.Success, viewModel.CurrentInstallerStep);
    }

    [Fact]
    public async Task Cancel_DuringTheDownloadEndsOnTheCancelledPage()
    {
        using var _ = fixture.UseThrottledServer();
        var viewModel = Start("--track", "large");
        await Until(() => viewModel.CanProceed);
        viewModel.NextCommand.Execute(null);
        await Until(() => viewModel.DownloadProgress.BytesReceived > 0);

        // Cancelling while bytes are flowing should settle on Cancelled, showing Close but not
        // Next.
        viewModel.CancelCommand.Execute(null);
        await Until(() => viewModel.CanProceed);

        Assert.Equal(InstallerStep.Cancelled, viewModel.CurrentInstallerStep);
        Assert.True(viewModel.ShowCloseButton && !viewModel.ShowNextButton);
    }

    [Fact]
    public async Task Failure_AnUnknownTrackShowsTheRetrievalErrorWithTheToolsOutput()
    {
        // An unknown track makes manifest retrieval fail, and the tool's output "err: error
        // getting target" must appear in ErrorDetails.
        var viewModel = Start("--track", "unknown");
        await Until(() => viewModel.CanProceed);

        Assert.Equal(InstallerStep.ApplicationFailed, viewModel.CurrentInstallerStep);
        Assert.Equal(InstallerErrorDetail.ManifestRetrievalError, viewModel.CurrentInstallerErrorDetail);
        Assert.Contains("err: error getting target", viewModel.ErrorDetails);
        Assert.True(viewModel.ShowErrorDetails);
    }
}
