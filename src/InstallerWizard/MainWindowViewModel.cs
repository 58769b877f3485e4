/*
 * Drives a Windows installer wizard through its steps: on construction it fetches the setup
 * manifest in the background, checks free temp disk space and moves to the welcome or failed step.
 * The Next command then runs download, optional ZIP extraction with hash check, signature check
 * and the MSI run, all on worker threads. Each step change notifies the view that every property
 * changed, so the many computed text and visibility properties are re-read from the current step,
 * sub-step and error detail. One cancellation source, shared by the Cancel command and the
 * download, stops the download, and closing or finishing shuts the application down with an exit
 * code that depends on the step.
 */
using Axis.Core.Logging;
using CameraStation.OnlineInstaller.InstallerWizard.AxUpdate;
using CameraStation.OnlineInstaller.InstallerWizard.AxUpdate.Json;
using CameraStation.OnlineInstaller.InstallerWizard.Exceptions;
using CameraStation.OnlineInstaller.InstallerWizard.FileDownload;
using CameraStation.OnlineInstaller.InstallerWizard.Security;
using CameraStation.OnlineInstaller.Properties;
using CameraStation.OnlineInstaller.Telemetering;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Windows.Input;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CameraStation.OnlineInstaller.InstallerWizard;

internal class MainWindowViewModel : ObservableObject, IDisposable
{
    #region Constructor

    /// <summary>
    /// Starts in the initializing step with Next blocked until the background initialization sets
    /// CanProceed.
    /// </summary>
    public MainWindowViewModel()
    {
        CurrentInstallerStep = InstallerStep.Initializing;
        CurrentInstallerSubStep = InstallerSubStep.None;

        NextCommand = new RelayCommand(OnNextClicked);
        CancelCommand = new RelayCommand(OnCancelClicked);
        CloseCommand = new RelayCommand(OnCloseClicked);

        // Fire-and-forget: the task's result is never observed, so InitializeInstaller catches
        // every exception itself and sets the failed step rather than letting it surface here.
        Task.Run(InitializeInstaller);
    }

    #endregion

    #region Commands

    public ICommand NextCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand CloseCommand { get; }

    #endregion

    #region Properties

    /// <summary>
    /// Static and backed by the global telemetry switch, so it is shared by every instance; its
    /// value is also passed to the MSI installer when it runs.
    /// </summary>
    public static bool IsTelemetryEnabled
    {
        get => Telemetry.IsEnabled();
        set { if (value) Telemetry.Enable(); else Telemetry.Disable(); }
    }

    #region Installer Step Related

    private InstallerStep currentInstallerStep;
    public InstallerStep CurrentInstallerStep
    {
        get => currentInstallerStep;
        private set
        {
            currentInstallerStep = value;
            // An empty property name tells bindings that all properties changed, which is how the
            // derived Show*, *Text and Is* properties refresh without their own notifications; the
            // other step-related setters do the same.
            OnPropertyChanged(string.Empty);
        }
    }

    private InstallerSubStep currentInstallerSubStep;
    public InstallerSubStep CurrentInstallerSubStep
    {
        get => currentInstallerSubStep;
        private set
        {
            currentInstallerSubStep = value;
            OnPropertyChanged(string.Empty);
        }
    }

    private InstallerErrorDetail currentInstallerErrorDetail;
    public InstallerErrorDetail CurrentInstallerErrorDetail
    {
        get => currentInstallerErrorDetail;
        private set
        {
            currentInstallerErrorDetail = value;
            OnPropertyChanged(string.Empty);
        }
    }

    /// <summary>
    /// Cleared when Next starts the download and set again in both finally blocks, so the view can
    /// keep Next disabled while initialization or installation work is running.
    /// </summary>
    private bool canProceed;
    public bool CanProceed
    {
        get => canProceed;
        private set
        {
            canProceed = value;
            OnPropertyChanged(string.Empty);
        }
    }

    #endregion

    #region AxUpdate, Download and Installation Related

    /// <summary>
    /// Set once by InitializeInstaller; stays null if fetching it fails, which is why the text
    /// getters read it with null-conditional access.
    /// </summary>
    public SetupManifest SetupManifest { get; private set; }

    /// <summary>
    /// Replaced from the download progress callback at most once every 50 ms; it is read by
    /// ProgressText and by the finished-download log line.
    /// </summary>
    private DownloadProgress downloadProgress;
    public DownloadProgress DownloadProgress
    {
        get => downloadProgress;
        private set
        {
            downloadProgress = value;
            OnPropertyChanged(string.Empty);
        }
    }

    #endregion

    #region Dynamic Texts

    #region Info

    /// <summary>
    /// Only the welcome text is formatted; it receives the manifest version, or an empty string
    /// when no manifest or version was loaded.
    /// </summary>
    public string InfoText
    {
        get
        {
            return CurrentInstallerStep switch
            {
                InstallerStep.Initializing => Resources.InfoText_Initializing,
                InstallerStep.Welcome => string.Format(CultureInfo.InvariantCulture, Resources.InfoText_Welcome, SetupManifest?.Custom?.Version ?? ""),
                InstallerStep.ApplicationDownloading => Resources.InfoText_ApplicationDownloading,
                InstallerStep.ApplicationDownloadingPaused => Resources.InfoText_ApplicationDownloading,
                InstallerStep.ApplicationInstalling => Resources.InfoText_ApplicationInstalling,
                InstallerStep.Success => Resources.InfoText_Success,
                InstallerStep.ApplicationFailed => Resources.InfoText_ApplicationFailed,
                InstallerStep.Cancelled => Resources.InfoText_Cancelled,
                _ => ""
            };
        }
    }

    #endregion

    #region Progress

    /// <summary>
    /// During the install step the text follows the sub-step, so verifying, unpacking, signature
    /// checking and the MSI run each show their own message; every other step has no progress text.
    /// </summary>
    public string ProgressText
    {
        get
        {
            switch (CurrentInstallerStep)
            {
                case InstallerStep.ApplicationDownloading:
                    // Integer division truncates to whole MiB: 157,286,400 bytes received gives
                    // 150, and a 200,000,000-byte manifest length gives 190; with no manifest the
                    // total shows 0.
                    return string.Format(CultureInfo.CurrentCulture,
                        Resources.ProgressBar_Text_DownloadedProgress,
                        $"{DownloadProgress.BytesReceived / 1024 / 1024}",
                        $"{SetupManifest?.Custom?.Length / 1024 / 1024 ?? 0}");
                case InstallerStep.ApplicationDownloadingPaused:
                    return Resources.ProgressBar_Text_Error;
                case InstallerStep.ApplicationInstalling:
                    if (CurrentInstallerSubStep == InstallerSubStep.DownloadVerifying)
                        return Resources.ProgressBar_Text_DownloadVerifying;
                    else if (CurrentInstallerSubStep == InstallerSubStep.DownloadUnpacking)
                        return Resources.ProgressBar_Text_DownloadUnpacking;
                    else if (CurrentInstallerSubStep == InstallerSubStep.InstallerVerifying)
                        return Resources.ProgressBar_Text_InstallerVerifying;
                    else if (CurrentInstallerSubStep == InstallerSubStep.InstallerRunning)
                        return Resources.ProgressBar_Text_InstallerRunning;
                    return "";
            }
            return "";
        }
    }

    #endregion

    #region Error

    /// <summary>
    /// Text appears only in the failed step and only for the four detail values handled here; a
    /// failure that set no detail, such as a plain file-not-found, leaves it empty.
    /// </summary>
    public string ErrorText
    {
        get
        {
            if (CurrentInstallerStep == InstallerStep.ApplicationFailed)
            {
                // The required space is twice the package length, matching the initialization
                // check that reserves room for the download plus its extraction: a 300 MiB package
                // reports 600.
                if (CurrentInstallerErrorDetail == InstallerErrorDetail.InsufficientDiskSpace)
                    return string.Format(CultureInfo.CurrentCulture, Resources.ErrorDetail_InsufficientStorage, $"{SetupManifest?.Custom?.Length * 2 / 1024 / 1024 ?? 0}");
                else if (CurrentInstallerErrorDetail == InstallerErrorDetail.FileValidationError)
                    return Resources.ErrorDetail_FileValidationError;
                else if (CurrentInstallerErrorDetail == InstallerErrorDetail.ManifestError)
                    return Resources.ErrorDetail_ManifestError;
                else if (CurrentInstallerErrorDetail == InstallerErrorDetail.ManifestRetrievalError)
                    return Resources.ErrorDetail_ManifestRetrievalError;
            }
            return "";
        }
    }

    /// <summary>
    /// Holds raw exception text for display; an empty or whitespace value hides the details area
    /// through ShowErrorDetails.
    /// </summary>
    private string errorDetails = string.Empty;
    public string ErrorDetails
    {
        get => errorDetails;
        private set
        {
            errorDetails = value;
            // ShowErrorDetails is derived from this value, so it is notified explicitly because
            // this setter does not use the empty-name refresh.
            OnPropertyChanged(nameof(ErrorDetails));
            OnPropertyChanged(nameof(ShowErrorDetails));
        }
    }

    public string ErrorDetailsText
    {
        get => Resources.ErrorDetails_Details;
    }

    #endregion
    #endregion

    #region Display Conditions

    #region Progress

    /// <summary>
    /// True while downloading, paused or installing, the same steps that show the progress bar.
    /// </summary>
    public bool ShowProgressText
    {
        get
        {
            return CurrentInstallerStep switch
            {
                InstallerStep.ApplicationDownloading or
                InstallerStep.ApplicationDownloadingPaused or
                InstallerStep.ApplicationInstalling or
                InstallerStep.ApplicationInstalling => true,
                _ => false
            };
        }
    }

    #endregion

    #region Error
    public bool ShowErrorText
    {
        get
        {
            return CurrentInstallerStep == InstallerStep.ApplicationFailed;
        }
    }

    /// <summary>
    /// Requires both the failed step and non-blank details, so a failure with no captured message
    /// shows only the summary text.
    /// </summary>
    public bool ShowErrorDetails
    {
        get
        {
            return CurrentInstallerStep == InstallerStep.ApplicationFailed && !string.IsNullOrWhiteSpace(ErrorDetails);
        }
    }

    #endregion

    #region Progress Bar

    public bool ShowProgressBar
    {
        get
        {
            return CurrentInstallerStep switch
            {
                InstallerStep.ApplicationDownloading or
                InstallerStep.ApplicationDownloadingPaused or
                InstallerStep.ApplicationInstalling or
                InstallerStep.ApplicationInstalling => true,
                _ => false
            };
        }
    }


    public bool ShowTelemetryCheckbox
    {
        get
        {
            return CurrentInstallerStep == InstallerStep.Welcome;
        }
    }

    /// <summary>
    /// The installing step has no byte count, so the bar becomes indeterminate while verification,
    /// extraction and the MSI run proceed.
    /// </summary>
    public bool IsProgressIndeterminate
    {
        get => CurrentInstallerStep == InstallerStep.ApplicationInstalling;
    }

    #endregion

    #region Navigation Buttons

    /// <summary>
    /// Next stays visible in every step except failure and cancellation, including success.
    /// </summary>
    public bool ShowNextButton
    {
        get =>
        CurrentInstallerStep switch
        {
            InstallerStep.ApplicationFailed or
            InstallerStep.Cancelled => false,
            _ => true
        };
    }

    /// <summary>
    /// Close appears only where no work is running: before and at the welcome step, and after
    /// failure or cancellation.
    /// </summary>
    public bool ShowCloseButton
    {
        get =>
        CurrentInstallerStep switch
        {
            InstallerStep.Initializing or
            InstallerStep.Welcome or
            InstallerStep.ApplicationFailed or
            InstallerStep.Cancelled => true,
            _ => false
        };
    }

    /// <summary>
    /// Cancel is offered only while downloading or paused, because only the download and its retry
    /// wait observe the cancellation token.
    /// </summary>
    public bool ShowCancelButton
    {
        get =>
        CurrentInstallerStep switch
        {
            InstallerStep.ApplicationDownloading or
            InstallerStep.ApplicationDownloadingPaused => true,
            _ => false
        };
    }

    /// <summary>
    /// Disabled while initializing and after cancellation, so the token is not cancelled again once
    /// the wizard has reached the cancelled state.
    /// </summary>
    public bool IsCancelEnabled
    {
        get =>
        CurrentInstallerStep switch
        {
            InstallerStep.Initializing or
            InstallerStep.Cancelled => false,
            _ => true
        };
    }

    #endregion
    
    #endregion

    #endregion

    #region IDisposable

    /// <summary>
    /// Shared throttle for progress reports; it runs from construction, so the first report after
    /// more than 50 ms is applied at once.
    /// </summary>
    private readonly Stopwatch uiUpdateStopwatch = Stopwatch.StartNew();
    /// <summary>
    /// One source for the whole wizard life: once cancelled it stays cancelled, so a later download
    /// would see the token cancelled before it begins.
    /// </summary>
    private readonly CancellationTokenSource installerCts = new CancellationTokenSource();

    /// <summary>
    /// Only the cancellation source is released; the stopwatch holds no resources needing disposal.
    /// </summary>
    public void Dispose()
    {
        installerCts.Dispose();
    }

    #endregion

    #region Commands Actions

    #region Next
    /// <summary>
    /// The pipeline runs on a thread-pool task and is not awaited; its own try/catch/finally
    /// records every outcome and re-enables CanProceed.
    /// </summary>
    private void OnNextClicked()
    {
        CanProceed = false;
        Task.Run(DownloadAndInstallApplicationAsync);
    }
    #endregion

    #region Cancel
    /// <summary>
    /// Cancels the download or the five-second retry wait; once the install step has begun,
    /// extraction and the MSI run do not take the token and continue.
    /// </summary>
    private void OnCancelClicked()
    {
        installerCts.Cancel();
    }
    #endregion

    #region Close
    /// <summary>
    /// Exit codes: 0 after success, -1 when the user leaves at welcome or after cancelling, and 2
    /// for any other step, such as a failure or closing during initialization.
    /// </summary>
    private void OnCloseClicked()
    {
        var code = CurrentInstallerStep switch
        {
            InstallerStep.Success => 0,
            InstallerStep.Welcome or InstallerStep.Cancelled => -1,
            _ => 2
        };

        // Shutdown happens only under the classic desktop lifetime; with any other lifetime the
        // command does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown(code);
    }
    #endregion

    #endregion

    #region Initialize

    /// <summary>
    /// Runs on a thread-pool thread, so every property it sets raises change notifications from a
    /// background thread.
    /// </summary>
    private void InitializeInstaller()
    {
        ErrorDetails = string.Empty;
        try
        {
            Log.Info("Starting installer initialization");

            // Any exception here, or from the disk-space check, goes to the catch below, which
            // maps known exception types to an error detail for the view.
            SetupManifest = AxUpdateLiteHelper.GetSetupManifest();

            // Check if the disk space is enough for the downloaded file and extractions
            if (FileHelper.TryGetTempDirFreeDiskSpace(out long availableDiskSpace))
                if (SetupManifest.Custom.Length != 0 && SetupManifest.Custom.Length * 2 > availableDiskSpace)
                    throw new InsufficientDiskSpaceException("Not enough disk space to download and extract the installer", SetupManifest.Custom.Length, availableDiskSpace);

            // Reached only when the manifest loaded and the space check passed or was skipped; a
            // length of 0 or unreadable free space skips the check.
            CurrentInstallerStep = InstallerStep.Welcome;

            Log.Info("Finished installer initialization");
        }
        catch (Exception ex)
        {
            Log.Error($"Installer initialization failed: {ex}");

            // Extra properties attached to the exception telemetry; exception types not matched
            // below send it with no properties.
            TelemetryProperties telemetryProperties = [];

            // Basedon the exception type, we can show a more specific error message
            switch (ex)
            {
                // Joins every chain status flag into one comma-separated value so the whole
                // certificate failure is reported in a single property.
                case FileCertificateException fileCertificateException:
                    telemetryProperties.Add(TelemetryProperty.CertificateErrorFlags, string.Join(", ", fileCertificateException.X509ChainStatusFlags));
                    CurrentInstallerErrorDetail = InstallerErrorDetail.FileValidationError;
                    break;
                case ManifestException manifestException:
                    // Both branches show the same manifest error; the missing element name is only
                    // added to telemetry when the exception supplies one.
                    if (manifestException.MissingElement != null)
                    {
                        telemetryProperties.Add(TelemetryProperty.ManifestElement, manifestException.MissingElement!);
                        telemetryProperties.Add(TelemetryProperty.AxUpdateLiteOutput, string.Join(Environment.NewLine, manifestException.ProcessOutput));
                        CurrentInstallerErrorDetail = InstallerErrorDetail.ManifestError;
                        break;
                    }
                    else
                    {
                        telemetryProperties.Add(TelemetryProperty.AxUpdateLiteOutput, string.Join(Environment.NewLine, manifestException.ProcessOutput));
                        CurrentInstallerErrorDetail = InstallerErrorDetail.ManifestError;
                        break;
                    }
                // The only initialization failure that also fills ErrorDetails, combining the
                // message with the captured process output line by line.
                case ManifestRetrievalException manifestRetrievalException:
                    telemetryProperties.Add(TelemetryProperty.AxUpdateLiteOutput, string.Join(Environment.NewLine, manifestRetrievalException.ProcessOutput));
                    CurrentInstallerErrorDetail = InstallerErrorDetail.ManifestRetrievalError;
                    ErrorDetails = ex.Message + Environment.NewLine + string.Join(Environment.NewLine, manifestRetrievalException.ProcessOutput);
                    break;
                // Sizes are recorded in invariant culture so the telemetry values parse the same
                // way on every machine locale.
                case InsufficientDiskSpaceException insufficientDiskSpaceException:
                    telemetryProperties.Add(TelemetryProperty.RequiredDiskSpace, insufficientDiskSpaceException.RequiredDiskSpace.ToString(CultureInfo.InvariantCulture));
                    telemetryProperties.Add(TelemetryProperty.AvailableDiskSpace, insufficientDiskSpaceException.AvailableDiskSpace.ToString(CultureInfo.InvariantCulture));
                    CurrentInstallerErrorDetail = InstallerErrorDetail.InsufficientDiskSpace;
                    break;
            }

            // Initialization failures send both an exception record and a completed event with a
            // failed result, so they are counted with the download-stage outcomes.
            Telemetry.Exception(TelemetryCategory.InstallerInitialize, ex, telemetryProperties);

            TelemetryProperties telemetryEventProperties = new() { { TelemetryProperty.InstallationResult, TelemetryResultType.Failed.ToString() } };
            Telemetry.Event(TelemetryCategory.InstallerInitialize, TelemetryConstants.InstallerCompleted, telemetryEventProperties);

            // Set after the error detail, so the full refresh this setter triggers shows the
            // matching error text in one pass.
            CurrentInstallerStep = InstallerStep.ApplicationFailed;
        }
        finally
        {
            // Last action in the initialization
            CanProceed = true;
        }
    }
    #endregion

    #region Download and Install

    /// <summary>
    /// Runs the stages in order: download, optional ZIP extraction, then install; a failure in any
    /// stage skips the rest, and the finally block always reports, cleans up and may shut down.
    /// </summary>
    private async Task DownloadAndInstallApplicationAsync()
    {
        ErrorDetails = string.Empty;
        // Both paths start null so the cleanup in finally can run even when a stage fails before
        // creating them.
        string filePath = null;
        string dirPath = null;

        // The telemetry properties for the event reporting
        TelemetryProperties telemetryProperties = new();

        Log.Info("Starting download and installation");
        try
        {
            // Creates an empty temp file that the resumable download writes into; after extraction
            // this variable is switched to the extracted executable path.
            filePath = Path.GetTempFileName();
            CurrentInstallerStep = InstallerStep.ApplicationDownloading;
            // The temp path, manifest, shared telemetry bag and token are passed in; success or
            // cancellation of the download adds the duration and retry count to that bag.
            await Task.Run(() => DownloadFileAsync(filePath, SetupManifest, telemetryProperties, installerCts.Token));

            // The download is complete. Set progress to indeterminated
            CurrentInstallerStep = InstallerStep.ApplicationInstalling;

            // Check if the zip file, and there is a need to extract it
            if (SetupManifest.Custom.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                filePath = await Task.Run(() => ExtractFromArchive(filePath, out dirPath));

            // InstallFile sets the final success, cancelled or failed step from the MSI return
            // code and adds the matching result to the telemetry bag.
            await Task.Run(() => InstallFile(filePath, telemetryProperties));

            Log.Info("Finished download and installation");
        }
        catch (OperationCanceledException)
        {
            // User requested to cancel the installation
            Log.Warn("Download and installation cancelled");
            // TaskCanceledException from the retry delay derives from OperationCanceledException,
            // so a cancel during the wait ends up here as well.
            CurrentInstallerStep = InstallerStep.Cancelled;
            telemetryProperties.Add(TelemetryProperty.InstallationResult, TelemetryResultType.Aborted.ToString());
        }
        catch (Exception ex)
        {
            Log.Error($"Download and installation failed: {ex}");
            // Set before the step changes, so the failed screen's details are already present when
            // the view refreshes.
            ErrorDetails = ex.Message;
            CurrentInstallerStep = InstallerStep.ApplicationFailed;

            // Exception-specific values go with the exception telemetry; the InstallationResult
            // goes into the main bag sent by the completed event in finally.
            TelemetryProperties telemetryEventProperties = [];
            switch (ex)
            {
                case FileCertificateException fileCertificateException:
                    telemetryEventProperties.Add(TelemetryProperty.CertificateErrorFlags, string.Join(", ", fileCertificateException.X509ChainStatusFlags));
                    CurrentInstallerErrorDetail = InstallerErrorDetail.FileValidationError;
                    break;
                case FileNotFoundException fileNotFoundException:
                    if (fileNotFoundException.FileName != null)
                        telemetryEventProperties.Add(TelemetryProperty.FileName, fileNotFoundException.FileName);
                    break;
                case FileHashException _:
                    CurrentInstallerErrorDetail = InstallerErrorDetail.FileValidationError;
                    break;
                case InsufficientDiskSpaceException insufficientDiskSpaceException:
                    telemetryEventProperties.Add(TelemetryProperty.RequiredDiskSpace, insufficientDiskSpaceException.RequiredDiskSpace.ToString(CultureInfo.InvariantCulture));
                    telemetryEventProperties.Add(TelemetryProperty.AvailableDiskSpace, insufficientDiskSpaceException.AvailableDiskSpace.ToString(CultureInfo.InvariantCulture));
                    CurrentInstallerErrorDetail = InstallerErrorDetail.InsufficientDiskSpace;
                    break;
            }

            // A failed result is added only on this path; the success, MSI-cancel and MSI-fail
            // results are added by InstallFile and the user cancel above.
            telemetryProperties.Add(TelemetryProperty.InstallationResult, TelemetryResultType.Failed.ToString());
            Telemetry.Exception(TelemetryCategory.DownloadAndInstall, ex, telemetryEventProperties);
        }
        finally
        {
            // Last action in the download and installation
            CanProceed = true;
            // Sent on every outcome, carrying whatever the stages added, including download
            // duration and retries when the download stage ended.
            Telemetry.Event(TelemetryCategory.DownloadAndInstall, TelemetryConstants.InstallerCompleted, telemetryProperties);

            // Remove the temp file after complete
            FileHelper.TryDeleteFile(filePath);
            // After extraction filePath is the executable inside dirPath, so both calls clean up
            // the extracted output; if extraction failed, filePath is still the downloaded temp
            // file and is removed.
            FileHelper.TryDeleteDirectory(dirPath);

            // Shutdown after the message with correct exit code
            Dispatcher.UIThread.Post(() =>
            {
                // Queued to the UI thread because the window and lifetime belong to it while this
                // method runs on a worker.
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    // The window is hidden only just before the MSI runs, so only runs that
                    // reached the installer exit on their own; earlier failures keep the window
                    // open to show the result.
                    if (desktop.MainWindow is not null && !desktop.MainWindow.IsVisible)
                    {
                        switch (CurrentInstallerStep)
                        {
                            case InstallerStep.Success:
                                desktop.Shutdown(0);
                                break;
                            case InstallerStep.Cancelled:
                                desktop.Shutdown(-1);
                                break;
                            case InstallerStep.ApplicationFailed:
                                desktop.Shutdown(2);
                                break;
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Loops until the download completes: cancellation and FileDownloadException end it, and any
    /// other exception pauses for five seconds and retries into the same file.
    /// </summary>
    private async Task DownloadFileAsync(string tempFilePath, SetupManifest setupManifest, TelemetryProperties telemetryProperties, CancellationToken ct)
    {
        Log.Info($"Downloading file to {tempFilePath}");

        // Counts pause episodes, not attempts: only a failure while in the downloading step
        // increments it, so three failures in a row with no progress in between count as one.
        long downloadRetries = 0;
        var downloadDuration = Stopwatch.StartNew();

        while (true)
        {
            try
            {
                // A new downloader is built for each attempt over the same temp path, so a retry
                // can continue from the bytes already written.
                var resumableFileDownload = new ResumableFileDownload(
                    setupManifest.Custom.DownloadUrl, tempFilePath,
                    new Progress<DownloadProgress>(d =>
                    {
                        // Throttles updates to at most one every 50 ms: with reports every 10 ms,
                        // roughly one in five is applied.
                        if (uiUpdateStopwatch.ElapsedMilliseconds > 50)
                        {
                            uiUpdateStopwatch.Restart();
                            DownloadProgress = d;
                            // The first applied progress report after a pause shows data is
                            // flowing again, which moves the wizard back to downloading and allows
                            // the next failure to count as a new retry.
                            if (CurrentInstallerStep == InstallerStep.ApplicationDownloadingPaused)
                            {
                                Log.Info("Downloading resumed");
                                CurrentInstallerStep = InstallerStep.ApplicationDownloading;
                            }
                        }
                    }));

                // Returns only when the whole file is written; the token is also passed to the
                // five-second wait, so a cancel interrupts a pause without waiting for it to
                // finish.
                await resumableFileDownload.DownloadAsync(ct);

                Log.Info($"Finished downloading {DownloadProgress.TotalBytesToReceive} bytes in {downloadDuration.Elapsed.TotalSeconds} seconds");

                telemetryProperties.Add(TelemetryProperty.DownloadDuration, downloadDuration.Elapsed.ToString());
                telemetryProperties.Add(TelemetryProperty.DownloadRetries, downloadRetries.ToString(CultureInfo.InvariantCulture));

                break;
            }
            catch (OperationCanceledException)
            {
                telemetryProperties.Add(TelemetryProperty.DownloadDuration, downloadDuration.Elapsed.ToString());
                telemetryProperties.Add(TelemetryProperty.DownloadRetries, downloadRetries.ToString(CultureInfo.InvariantCulture));
                // Rethrown so the caller shows the cancelled step; the duration and retry count
                // are still recorded first.
                throw;
            }
            catch (FileDownloadException)
            {
                telemetryProperties.Add(TelemetryProperty.DownloadDuration, downloadDuration.Elapsed.ToString());
                telemetryProperties.Add(TelemetryProperty.DownloadRetries, downloadRetries.ToString(CultureInfo.InvariantCulture));
                // Treated as non-retryable: it ends the loop and the caller shows a failure
                // instead of pausing again.
                throw;
            }
            catch (Exception ex)
            {
                // Already paused means this is another failed attempt in the same outage, so it is
                // neither logged nor counted again.
                if (CurrentInstallerStep == InstallerStep.ApplicationDownloading)
                {
                    Log.Warn($"Downloading paused: {ex.Message}");
                    downloadRetries++;
                }

                // Setting the paused step also switches the progress text to its error message
                // until a progress report resumes the download.
                CurrentInstallerStep = InstallerStep.ApplicationDownloadingPaused;

                // Cancellation during this wait throws from inside the catch block, so it leaves
                // the loop instead of being caught again.
                await Task.Delay(5000, ct);
            }
        }
    }

    private string ExtractFromArchive(string filePath, out string dirPath)
    {
        Log.Info("Downloaded file is a ZIP file. Extraction required.");

        // A random name under the temp folder keeps the extraction separate from other runs and
        // gives the caller one directory to delete.
        dirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            using (FileStream file = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                CurrentInstallerSubStep = InstallerSubStep.DownloadVerifying;
                // The hash is checked against the manifest before anything is unpacked, so a
                // corrupt or altered archive is never extracted.
                FileHash.VerifyFileHash(file, SetupManifest.Custom?.Sha512);

                CurrentInstallerSubStep = InstallerSubStep.DownloadUnpacking;
                // Extraction runs while this read handle is still open; the handle shares read
                // access, so the archive can be reopened for reading here.
                FileHelper.ExtractZipFile(filePath, dirPath);
                CurrentInstallerSubStep = InstallerSubStep.None;

                // The archive is no longer needed after extraction. The executable path returned
                // below is what gets installed. It is closed first, since an open file that is not
                // shared for deleting cannot be deleted.
                file.Dispose();
                // The archive has no further use once extracted, so it is removed here; the
                // caller's cleanup then targets the extracted executable.
                FileHelper.TryDeleteFile(filePath);

                // Resolves the manifest's executable name inside the extraction folder; its result
                // replaces filePath for the install stage.
                return FileHelper.GetVerifiedFullPath(dirPath, SetupManifest.Custom?.Executable);
            }
        }
        catch
        {
            // On any failure the partly extracted folder is removed before rethrowing, so the
            // error handling in the caller still runs.
            FileHelper.TryDeleteDirectory(dirPath);

            throw;
        }
    }

    private void InstallFile(string filePath, TelemetryProperties telemetryProperties)
    {
        Log.Info("Preparing to run MSI installer");
        // Holding a read-only, read-shared handle denies other handles write access to the
        // installer while its signature is checked and the installer helper runs it.
        using (FileStream file = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            CurrentInstallerSubStep = InstallerSubStep.InstallerVerifying;
            // Validated by path before the window hides, so a signature failure leaves the window
            // visible on the failed screen.
            FileSignature.ValidateSignature(file.Name);

            // Hides the wizard before the MSI starts; the finally block in the caller relies on
            // this hidden state to decide whether to exit automatically.
            Dispatcher.UIThread.Post(() =>
            {
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                    desktop.MainWindow?.Hide();
            });

            CurrentInstallerSubStep = InstallerSubStep.InstallerRunning;
            // Blocks this worker until the installer helper returns its exit code; the telemetry
            // setting is passed along with the path.
            var returnCode = FileHelper.RunMsiInstaller(file.Name, IsTelemetryEnabled);
            switch (returnCode)
            {
                // https://learn.microsoft.com/en-us/windows/win32/msi/error-codes
                // ERROR_SUCCESS                  : The operation completed successfully.
                // ERROR_SUCCESS_REBOOT_INITIATED : The installer has initiated a restart (1641).
                // ERROR_SUCCESS_REBOOT_REQUIRED  : A restart is required to complete the install (3010).
                case 0:
                case 1641:
                case 3010:
                    Log.Info("MSI installer reported: Success");
                    CurrentInstallerStep = InstallerStep.Success;
                    telemetryProperties.Add(TelemetryProperty.InstallationResult, TelemetryResultType.Completed.ToString());
                    break;
                // ERROR_INSTALL_USEREXIT   : The setup process was cancelled by the end-user.
                case 1602:
                    Log.Warn("MSI installer reported: Cancelled");
                    CurrentInstallerStep = InstallerStep.Cancelled;
                    telemetryProperties.Add(TelemetryProperty.InstallationResult, TelemetryResultType.MsiAborted.ToString());
                    break;
                default:
                    Log.Warn("MSI installer reported: Failed");
                    CurrentInstallerStep = InstallerStep.ApplicationFailed;
                    telemetryProperties.Add(TelemetryProperty.InstallationResult, TelemetryResultType.Failed.ToString());
                    break;
            }
            // Reset after the result is set, so the install-stage progress text for the sub-step
            // disappears once the MSI has finished.
            CurrentInstallerSubStep = InstallerSubStep.None;
        }
    }
    #endregion
}
