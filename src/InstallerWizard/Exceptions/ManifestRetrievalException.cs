using System;
using System.Collections.Generic;

namespace CameraStation.OnlineInstaller.InstallerWizard.Exceptions;

/// <summary>
/// Represents an exception that is thrown when there is a problem retrieving a manifest.
/// </summary>
internal class ManifestRetrievalException : Exception
{
    /// <summary>
    /// Retrieves the AxUpdateLite output for this exception.
    /// </summary>
    public List<string> ProcessOutput { get; }

    /// <summary>
    /// Indicates the helper could not fetch the target, as opposed to returning an unusable
    /// manifest.
    /// </summary>
    public ManifestRetrievalException(string message, List<string> processOutput) : base(message)
    {
        ProcessOutput = processOutput;
    }
}
