using System;
using System.Collections.Generic;

namespace CameraStation.OnlineInstaller.InstallerWizard.Exceptions;

/// <summary>
/// Represents an exception that is thrown when there is a problem with a manifest.
/// </summary>
internal class ManifestException : Exception
{
    /// <summary>
    /// Retrieves the missing manifest element, if any.
    /// </summary>
    public string? MissingElement { get; }

    /// <summary>
    /// Retrieves the AxUpdateLite output for this exception, if any.
    /// </summary>
    public List<string> ProcessOutput { get; }

    /// <summary>
    /// Used when no single element is to blame, in which case MissingElement stays null.
    /// </summary>
    public ManifestException(string message, List<string> processOutput) : base(message)
    {
        ProcessOutput = processOutput;
    }

    /// <summary>
    /// ProcessOutput holds the helper's non-blank output lines collected up to the failure.
    /// </summary>
    public ManifestException(string message, string? missingElement, List<string> processOutput) : base(message)
    {
        MissingElement = missingElement;
        ProcessOutput = processOutput;
    }
}
