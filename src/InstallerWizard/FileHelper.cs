/*
 * Supports the installer wizard's file work: it checks temp-drive space before unpacking a ZIP
 * archive, finds the extracted setup file and launches it through msiexec, and cleans up files and
 * folders on a best-effort basis. ExtractZipFile calls TryGetTempDirFreeDiskSpace, and
 * GetVerifiedFullPath yields the path that RunMsiInstaller expects. The helpers share no state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Axis.Core.Logging;
using CameraStation.OnlineInstaller.InstallerWizard.Exceptions;

namespace CameraStation.OnlineInstaller.InstallerWizard;

internal static class FileHelper
{
    /// <summary>
    /// Queues the delete on the thread pool and returns at once, so callers can't tell when or
    /// whether it happened. Null or blank paths and every delete error are ignored.
    /// </summary>
    public static void TryDeleteFile(string filePath)
    {
        Task.Run(() =>
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
                // Nothing
            }
        });
    }

    /// <summary>
    /// Uses the same fire-and-forget pattern as TryDeleteFile, but deletes recursively, removing
    /// the whole tree.
    /// </summary>
    public static void TryDeleteDirectory(string directoryPath)
    {
        Task.Run(() =>
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }
            }
            catch
            {
                // Nothing
            }
        });
    }

    /// <summary>
    /// Reads free space on the drive that holds the temp directory. Any failure yields false, with
    /// the out value set to 0.
    /// </summary>
    public static bool TryGetTempDirFreeDiskSpace(out long availableDiskSpace)
    {
        try
        {
            var tempDirectoryInfo =
                new DriveInfo(Path.GetPathRoot(Path.GetTempPath()));

            availableDiskSpace = tempDirectoryInfo.AvailableFreeSpace;

            return true;
        }
        catch
        {
            availableDiskSpace = 0;
            return false;
        }
    }

    public static void ExtractZipFile(string zipPath, string targetDirectory)
    {
        long zipSize = new FileInfo(zipPath).Length;

        // Compares the archive's compressed length with the temp drive's free space, so a 500 MB
        // archive with 300 MB free throws. If the space can't be read, the check is skipped and
        // extraction goes ahead.
        if (TryGetTempDirFreeDiskSpace(out long availableDiskSpace) &&
            availableDiskSpace < zipSize)
        {
            throw new InsufficientDiskSpaceException("Not enough disk space to extract the installer archive",
                zipSize, availableDiskSpace);
        }

        Log.Info($"Extracting ZIP file to {targetDirectory}");
        ZipFile.ExtractToDirectory(zipPath, targetDirectory);
    }

    public static string GetVerifiedFullPath(string directory, string fileName)
    {
        Log.Info("Finding installer file");
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new FileNotFoundException("Installer file has not been specified");
        }

        // Path.Combine returns fileName alone when it is rooted, so the existence check then
        // applies to that path.
        string fullSetupFilePath = Path.Combine(directory, fileName);
        if (!File.Exists(fullSetupFilePath))
        {
            throw new FileNotFoundException("Extracted installer file could not be found", fileName);
        }
        
        Log.Info($"Installer file found: {fullSetupFilePath}");
        return fullSetupFilePath;
    }

    public static int RunMsiInstaller(string setupPath, bool enableTelemetry)
    {
        Log.Info("Running MSI installer");
        string feedbackPermissionArgument = enableTelemetry
            ? "FEEDBACKPERMISSION=1"
            : "FEEDBACKPERMISSION=0";

        using var process = new System.Diagnostics.Process();
        process.StartInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "msiexec",
            Verb = "runas",
            // The runas verb, which asks for elevation, is the Windows shell's, and only the shell
            // applies a verb.
            UseShellExecute = OperatingSystem.IsWindows()
        };
        // Each item is passed as its own argument: the install switch, the package path, then the
        // telemetry property.
        process.StartInfo.ArgumentList.Add("/i");
        process.StartInfo.ArgumentList.Add(setupPath);
        process.StartInfo.ArgumentList.Add(feedbackPermissionArgument);
        process.Start();
        // Blocks the calling thread until msiexec exits. The exit code is only logged and
        // returned, with no interpretation here.
        process.WaitForExit();

        Log.Info($"MSI exit code: {process.ExitCode}");
        return process.ExitCode;
    }
}
