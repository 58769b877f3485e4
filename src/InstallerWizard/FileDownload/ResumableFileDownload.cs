using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CameraStation.OnlineInstaller.InstallerWizard.Exceptions;

namespace CameraStation.OnlineInstaller.InstallerWizard.FileDownload;

/// <summary>
/// This class is responsible for resumable file downloads.
/// </summary>
internal class ResumableFileDownload(Uri downloadUri, string filePath, IProgress<DownloadProgress>? downloadProgress)
{
    /// <summary>
    /// This is a one-megabyte buffer, and each pass of the loop writes at most this many bytes.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    private static readonly string UserAgent = $"Northwind Camera Station Pro Online Installer ({Environment.OSVersion}; {RuntimeInformation.FrameworkDescription};)";

    /// <summary>
    /// Gets or sets the length of the content to be downloaded.
    /// </summary>
    private long ContentLength { get; set; }

    /// <summary>
    /// Gets or sets the portion of the content that has been downloaded.
    /// </summary>
    private long ContentDownloaded { get; set; }

    /// <summary>
    /// Downloads a file asynchronously, with the ability to resume the download if interrupted.
    /// </summary>
    /// <param name="ct">A <see cref="CancellationToken"/> for canceling the download operation.</param>
    public async Task DownloadAsync(CancellationToken ct)
    {
        // The file at filePath must already exist, even if empty. FileInfo.Length throws for a
        // missing file, and that error is rethrown as FileDownloadException.
        CheckExistingFile();

        await QueryFileSizeAsync(ct);
        // If the local file already holds at least the reported length, for example 500 of 500
        // bytes, no GET request is sent.
        if (ContentDownloaded >= ContentLength)
        {
            return;
        }

        ct.ThrowIfCancellationRequested();
        using var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);

        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);
        // This is an open-ended range from the resume offset; after one full buffer it is
        // bytes=1048576-.
        request.Headers.Range = new RangeHeaderValue(ContentDownloaded, null);
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // A 200 reply resends the whole file, and appending it would duplicate data, so resuming
        // requires a 206 reply.
        if (ContentDownloaded != 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            throw new FileDownloadException("Cannot resume download because the server did not respect the requested range");
        }

        await using var responseStream = await response.Content.ReadAsStreamAsync(ct);
        // Append mode puts writes after the existing bytes, which matches the range offset.
        // BufferSize 0 turns off FileStream buffering, since the chunks are already large.
        await using var fs = new FileStream(filePath, new FileStreamOptions
        {
            Mode = FileMode.Append, // If the file exists but is a read-only or hidden file, CreateNew fails with a UnauthorizedAccessException. When the append file mode is used, the call to FileStream constructors fail with a UnauthorizedAccessException.
            Access = FileAccess.Write,
            Share = FileShare.None,
            BufferSize = 0,
            Options = FileOptions.Asynchronous
        });

        // Using a buffer to reduce the number of write calls that hit the file system. Number based on experiments.
        var bytesRead = 0;
        var buffer = new byte[BufferSize];
        while (ContentDownloaded < ContentLength)
        {
            ct.ThrowIfCancellationRequested();

            // This waits until the buffer is full or the stream ends. Passing false makes a short
            // final read return fewer bytes instead of throwing.
            bytesRead = await responseStream.ReadAtLeastAsync(buffer.AsMemory(0, buffer.Length), BufferSize, false, ct);
            // If the stream ends before ContentLength, the loop stops and the partial file is kept
            // for a later resume.
            if (bytesRead == 0)
            {
                break;
            }

            await fs.WriteAsync(buffer.AsMemory(0, bytesRead), ct);

            ContentDownloaded += bytesRead;
            // Reported progress includes bytes saved by earlier attempts.
            downloadProgress?.Report(new DownloadProgress(ContentDownloaded, ContentLength));
        }

        // CancellationToken.None keeps a late cancellation from cutting off the final flush.
        await fs.FlushAsync(CancellationToken.None);
    }

    private async Task QueryFileSizeAsync(CancellationToken ct)
    {
        using var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        using var request = new HttpRequestMessage(HttpMethod.Head, downloadUri);
        // Only the Content-Length header of the HEAD reply is used.
        using var response = await httpClient.SendAsync(request, ct);

        if (!response.Content.Headers.ContentLength.HasValue)
        {
            throw new FileDownloadException("Could not get download size");
        }

        // This is the full file size and does not depend on any partial local copy.
        ContentLength = response.Content.Headers.ContentLength.Value;
    }

    private void CheckExistingFile()
    {
        try
        {
            ContentDownloaded = new FileInfo(filePath).Length;
        }
        catch (Exception e)
        {
            throw new FileDownloadException("Could not read from file system", e);
        }
    }
}
