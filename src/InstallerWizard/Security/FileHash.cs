using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using Axis.Core.Logging;
using CameraStation.OnlineInstaller.InstallerWizard.Exceptions;

namespace CameraStation.OnlineInstaller.InstallerWizard.Security;

/// <summary>
/// This class contains all the methods necessary for verifying the hash of a downloaded file.
/// </summary>
[SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
internal static class FileHash
{
    /// <summary>
    /// Validates the file integrity by checking the file hash.
    /// </summary>
    /// <param name="stream">The <see cref="FileStream"/> associated with the file to be hashed.</param>
    /// <param name="expectedHash">The expected SHA-512 hash of the file.</param>
    /// <returns><c>true</c> if the file hash is verified.</returns>
    /// <exception cref="FileHashException">Thrown when the expected hash is missing, the stream is not readable or the file hash doesn't match.</exception>
    /// <example>
    /// <code>
    /// bool isValid = VerifyFileHash(fileStream, "a1b2c3d4e5f6...");
    /// </code>
    /// </example>
    public static bool VerifyFileHash(FileStream stream, string expectedHash)
    {
        Log.Info($"Validating file hash of: {stream.Name}");

        // An empty expected hash is rejected before hashing, so a missing manifest value can never
        // match.
        if (string.IsNullOrEmpty(expectedHash))
        {
            throw new FileHashException("Expected hash is missing");
        }

        if (!stream.CanRead)
        {
            throw new FileHashException("File stream is not readable");
        }

        // Hashing reads from the stream's current position to its end, so a stream that was just
        // written must be rewound first.
        using var hasher = SHA512.Create();
        // ToHexString produces uppercase hex, which is why the comparison below ignores case.
        var hash = Convert.ToHexString(hasher.ComputeHash(stream));
        if (hash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            Log.Info("File hash validated");
            return true;
        }

        // A mismatch throws instead of returning false, so true is the only value ever returned.
        throw new FileHashException("Could not match file hash");
    }
}
