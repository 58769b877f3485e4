/*
 * Extracts an embedded update tool to a temp file, checks its signature, runs it and turns its
 * standard output into a setup manifest, then deletes the temp file. GetSetupManifest fixes the
 * order: write the file, hold it open with read-only sharing, validate the signature, then run it
 * while still holding that handle. DownloadSetupManifest scans the output lines until one parses
 * as a complete manifest. When none does, the collected lines go into the thrown exception, and
 * their content decides between a retrieval error and a manifest error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using Axis.Core.Logging;
using CameraStation.OnlineInstaller.InstallerWizard.AxUpdate.Json;
using CameraStation.OnlineInstaller.InstallerWizard.Exceptions;
using CameraStation.OnlineInstaller.InstallerWizard.Security;
using CameraStation.OnlineInstaller.Properties;

namespace CameraStation.OnlineInstaller.InstallerWizard.AxUpdate;

/// <summary>
/// This class contains all the methods necessary for parsing the AxUpdateLite string output.
/// </summary>
internal static class AxUpdateLiteHelper
{
    /// <summary>
    /// Uses the generated JSON context for SetupManifest and matches property names regardless of
    /// case, so keys in the tool output bind whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions SourceGenOption = new()
    {
        TypeInfoResolver = SetupManifestJsonContext.Default,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Retrieves the information about the setup from the AxUpdateLite application.
    /// </summary>
    public static SetupManifest GetSetupManifest()
    {
        var tempFile = WriteApplicationToDisk();
        try
        {
            // Read-only sharing keeps other writers out from the signature check until the tool
            // has run; the handle closes at the end of the try block, before the finally deletes
            // the file.
            using var file = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            FileSignature.ValidateSignature(file.Name);
            return DownloadSetupManifest(file.Name);
        }
        finally
        {
            // Runs on success and on any exception, so the extracted tool does not stay in the
            // temp folder.
            FileHelper.TryDeleteFile(tempFile);
        }
    }

    private static string WriteApplicationToDisk()
    {
        var tempFile = Path.GetTempFileName();
        Log.Info($"Writing AxUpdateLite to {tempFile}");

        File.WriteAllBytes(tempFile, Resources.axupdatelite);
        // Outside Windows a file runs only with an execute bit, which the temp file lacks.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(tempFile, File.GetUnixFileMode(tempFile) | UnixFileMode.UserExecute);
        return tempFile;
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "SourceGenereation workes with trimming")]
    private static SetupManifest DownloadSetupManifest(string tempFile)
    {
        Log.Info("Downloading application manifest");
        using var process = new Process();
        // Without a track from the startup arguments, the tool is asked for the "active" track.
        var track = StartupArguments.Track ?? "active";
        process.StartInfo = new ProcessStartInfo
        {
            FileName = tempFile,
            ArgumentList = { "get", $"axis-camera-station/axis-camera-station-pro/amd64/windows/{track}" },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };

        var output = new List<string>();
        process.Start();
        // Lines are read until the tool closes its output; the first valid manifest returns at
        // once, without waiting for the process to exit.
        while (!process.StandardOutput.EndOfStream)
        {
            var axUpdateOutput = process.StandardOutput.ReadLine();
            if (string.IsNullOrWhiteSpace(axUpdateOutput))
            {
                continue;
            }

            output.Add(axUpdateOutput);
            try
            {
                // A line without the required Custom object, or any text that is not JSON, raises
                // JsonException and is logged below as ordinary output.
                var setupManifest = JsonSerializer.Deserialize<SetupManifest>(axUpdateOutput, SourceGenOption);
                if (setupManifest is null)
                {
                    continue;
                }

                // A parsed manifest that lacks a download URL, file name or hash ends the search
                // with an exception naming that element, rather than waiting for a later line.
                if (setupManifest.Custom.DownloadUrl is null)
                {
                    throw new ManifestException("Manifest does not contain a download URL", "DownloadUrl", output);
                }

                if (string.IsNullOrWhiteSpace(setupManifest.Custom.FileName))
                {
                    throw new ManifestException("Manifest does not contain a file name", "FileName", output);
                }

                if (string.IsNullOrWhiteSpace(setupManifest.Custom.Sha512))
                {
                    throw new ManifestException("Manifest does not contain a SHA512 hash", "Sha512", output);
                }

                LogManifestData(setupManifest);

                return setupManifest;
            }
            catch (JsonException)
            {
                Log.Trace("Output not manifest: " + axUpdateOutput);
            }
        }

        // Reached only when the output ended without a usable manifest, so the exit code is read
        // only after the process has ended.
        process.WaitForExit();
        process.Refresh();

        // No manifest was found in the output, so a general error is thrown.
        if (process.ExitCode == 0)
        {
            // 0 Signifies success, but we already know it's not success from the code above. This is caused when the program cannot reach the server.
            throw IsErrorGettingTarget(output)
                ? new ManifestRetrievalException("Unable to retrieve manifest file", output)
                : new ManifestException("Unable to retrieve or parse manifest file", output);
        }

        // A nonzero exit code gets the same choice between the two exceptions as exit code 0, with
        // different messages.
        throw IsErrorGettingTarget(output)
            ? new ManifestRetrievalException("An error occurred when trying to retrieve the manifest file", output)
            : new ManifestException("An error occurred when trying to retrieve or parse the manifest file", output);
    }

    private static void LogManifestData(SetupManifest setupManifest)
    {
        Log.Info($"Application Name: {setupManifest.Custom.AppName}");
        Log.Info($"Application Version: {setupManifest.Custom.Version}");
        Log.Info($"File Name: {setupManifest.Custom.FileName}");
        Log.Info($"File Size: {setupManifest.Custom.Length}");
    }

    /// <summary>
    /// True when any collected line contains the tool's target error text, compared with the
    /// invariant culture; an empty list gives false.
    /// </summary>
    private static bool IsErrorGettingTarget(List<string> processOutput)
    {
        foreach (var line in processOutput)
        {
            if (line.Contains("err: error getting target", StringComparison.InvariantCulture))
            {
                return true;
            }
        }

        return false;
    }
}
