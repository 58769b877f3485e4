/*
 * Checks one failure path per test, either through a view model built as App builds it or by
 * calling a download, hash or file helper directly. View model tests wait until CanProceed is
 * true, the point at which the wizard lets the user go on, before reading the step and the error
 * detail.
 */
using System.Security.Cryptography;
using CameraStation.OnlineInstaller.InstallerWizard;
using CameraStation.OnlineInstaller.InstallerWizard.Exceptions;
using CameraStation.OnlineInstaller.InstallerWizard.FileDownload;
using CameraStation.OnlineInstaller.InstallerWizard.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;
using static CameraStation.OnlineInstaller.Tests.InstallerFixture;

namespace CameraStation.OnlineInstaller.Tests;

/// <summary>
/// The rules and error paths that downloading and installing rest on.
/// </summary>
[Collection(nameof(InstallerFixture))]
public class InstallerRuleTests(InstallerFixture fixture)
{
    [Fact]
    public async Task Manifest_WithoutAFileNameShowsTheManifestFailure()
    {
        var viewModel = Start("--track", "nofilename");
        // CanProceed becomes true once the failure step is reached, so the assertions below see
        // the final state.
        await Until(() => viewModel.CanProceed);

        Assert.Equal(InstallerStep.ApplicationFailed, viewModel.CurrentInstallerStep);
        Assert.Equal(InstallerErrorDetail.ManifestError, viewModel.CurrentInstallerErrorDetail);
    }

    [Fact]
    public async Task Install_AnInstallerWithoutTheSignerShowsTheFileValidationFailure()
    {
        var viewModel = Start("--track", "unsigned");
        await Until(() => viewModel.CanProceed);
        // Next starts the download and installation; the installer in this track lacks the
        // certificate, so validation fails after the download.
        viewModel.NextCommand.Execute(null);
        await Until(() => viewModel.CurrentInstallerStep == InstallerStep.ApplicationFailed && viewModel.CanProceed);

        Assert.Equal(InstallerErrorDetail.FileValidationError, viewModel.CurrentInstallerErrorDetail);
        Assert.True(viewModel.ShowErrorDetails);
    }

    [Fact]
    public void FileHash_RefusesAWrongOrMissingHash()
    {
        var path = Path.Combine(fixture.Root, "hashed");
        File.WriteAllText(path, "content");
        using var file = File.OpenRead(path);

        // The file holds "content", so the hash of "other" cannot match; a null expected hash is
        // refused the same way.
        Assert.Throws<FileHashException>(() => FileHash.VerifyFileHash(file, Convert.ToHexString(SHA512.HashData("other"u8))));
        Assert.Throws<FileHashException>(() => FileHash.VerifyFileHash(file, null!));
    }

    [Fact]
    public async Task ResumableFileDownload_RefusesAWholeReplyToARangeRequest()
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        await using var server = builder.Build();
        // Answers every request with the whole 10 bytes and ignores any Range header, so a resumed
        // request gets a whole reply instead of the remaining bytes.
        server.MapMethods("/", [HttpMethods.Get, HttpMethods.Head], () => Results.Bytes(new byte[10]));
        await server.StartAsync();
        var path = Path.Combine(fixture.Root, "partial-ignored");
        File.WriteAllBytes(path, new byte[5]);

        await Assert.ThrowsAsync<FileDownloadException>(() =>
            new ResumableFileDownload(new Uri(url), path, null).DownloadAsync(CancellationToken.None));
        // The 5 bytes already present are neither appended to nor truncated when the reply is
        // refused.
        Assert.Equal(5, new FileInfo(path).Length);
    }

    [Fact]
    public void GetVerifiedFullPath_RefusesAnUnnamedOrMissingExecutable()
    {
        // A blank name and a name missing from the folder both give FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => FileHelper.GetVerifiedFullPath(fixture.Root, " "));
        Assert.Throws<FileNotFoundException>(() => FileHelper.GetVerifiedFullPath(fixture.Root, "missing.msi"));
    }
}
