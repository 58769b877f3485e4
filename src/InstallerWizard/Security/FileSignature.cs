using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Axis.Core.Logging;
using CameraStation.OnlineInstaller.InstallerWizard.Exceptions;

namespace CameraStation.OnlineInstaller.InstallerWizard.Security;

/// <summary>
/// This class contains all the methods used for file signature validation.
/// </summary>
internal static class FileSignature
{
    private const string CorrectAxisSubjectName = "CN=NorroVo AB, O=NorroVo AB, L=Lund, C=SE";

    /// <summary>
    /// Validates the file signature.
    /// </summary>
    /// <param name="filePath">The file system path of the file to be validated.</param>
    /// <exception cref="FileCertificateException">Thrown when there's an issue with the certificate.</exception>
    /// <example>
    /// <code>
    /// ValidateSignature("C:\\example\\file.exe");
    /// </code>
    /// </example>
    public static void ValidateSignature(string filePath)
    {
        try
        {
            Log.Info($"Validating file signature of {filePath}");
            // Reads the Authenticode signer certificate. An unsigned file throws here, and the
            // general catch wraps that as FileCertificateException.
            var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            ValidateSignatureInternal(certificate);
            Log.Info("File signature validated");
        }
        catch (FileCertificateException e)
        {
            // Certificate errors are logged and rethrown unchanged so their chain status flags are
            // kept.
            Log.Error(e.Message);
            throw;
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            throw new FileCertificateException("Unhandled certificate validation error", e);
        }
    }

    private static void ValidateSignatureInternal(X509Certificate2 certificate)
    {
        // This is an exact, case-sensitive match on the whole distinguished name, including the
        // order of its components.
        if (IncorrectSubjectNameOnCertificate(certificate))
        {
            throw new FileCertificateException("Incorrect subject name: " + certificate.SubjectName.Name);
        }

        using var chain = new X509Chain();
        // Offline mode checks revocation only against cached data, so no network request is made.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
        // A failed build is still accepted when the only statuses are offline revocation or
        // unknown revocation status.
        if (!chain.Build(certificate) && HasNonPermittedStatusError(chain.ChainStatus, out var statusFlags))
        {
            throw new FileCertificateException("Invalid certificate chain", statusFlags);
        }
    }

    private static bool HasNonPermittedStatusError(X509ChainStatus[] chainStatuses, out X509ChainStatusFlags[] nonPermittedStatusFlags)
    {
        // Whatever flags remain are returned so the exception can report them.
        nonPermittedStatusFlags =
            chainStatuses
                .Select(s => s.Status)
                .Where(status => status != X509ChainStatusFlags.OfflineRevocation && status != X509ChainStatusFlags.RevocationStatusUnknown)
                .ToArray();

        return nonPermittedStatusFlags.Any();
    }

    private static bool IncorrectSubjectNameOnCertificate(X509Certificate2 certificate) => certificate.SubjectName.Name != CorrectAxisSubjectName;
}
