using System;

namespace CameraStation.OnlineInstaller.InstallerWizard;

/// <summary>
/// The command line of the installer: <c>--track NAME</c> picks the release track.
/// </summary>
internal static class StartupArguments
{
    /// <summary>
    /// Null when no track was given.
    /// </summary>
    public static string Track { get; private set; }

    public static void Parse(string[] args)
    {
        int index = Array.IndexOf(args, "--track");
        Track = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
