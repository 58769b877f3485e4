/*
 * Decides whether a file is signed by the expected publisher. The signer certificate is taken from
 * the file, its subject must equal one fixed name, and its chain must build with only
 * revocation-status problems allowed. On Windows the Authenticode signature is then checked
 * against the file content through WinVerifyTrust. Every failure is logged and reaches the caller
 * as FileCertificateException, either thrown directly or wrapping the original exception.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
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
            // The certificate is wrapped in X509Certificate2 so that the subject name and chain
            // APIs below can be used on it.
            var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            ValidateSignatureInternal(certificate);
            // The signer certificate alone says nothing of the content, so Windows checks that the
            // signature matches the file. Other systems have no Authenticode.
            if (OperatingSystem.IsWindows() && !IsFileSignatureValid(filePath))
            {
                throw new FileCertificateException("Invalid file signature");
            }
            Log.Info("File signature validated");
        }
        catch (FileCertificateException e)
        {
            Log.Error(e.Message);
            // Specific certificate errors are rethrown unchanged, so they keep their message and
            // status flags.
            throw;
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            // Any other failure, such as a missing or unreadable file, becomes one
            // FileCertificateException with the cause as the inner exception.
            throw new FileCertificateException("Unhandled certificate validation error", e);
        }
    }

    private static void ValidateSignatureInternal(X509Certificate2 certificate)
    {
        if (IncorrectSubjectNameOnCertificate(certificate))
        {
            throw new FileCertificateException("Incorrect subject name: " + certificate.SubjectName.Name);
        }

        using var chain = new X509Chain();
        // Offline mode uses only locally cached revocation data, so the chain check makes no
        // network request.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
        // Build returning false is not fatal on its own; the error is thrown only if some status
        // remains after the revocation ones are dropped. Example: [OfflineRevocation] passes,
        // while [NotTimeValid, OfflineRevocation] fails with [NotTimeValid].
        if (!chain.Build(certificate) && HasNonPermittedStatusError(chain.ChainStatus, out var statusFlags))
        {
            throw new FileCertificateException("Invalid certificate chain", statusFlags);
        }
    }

    private static bool HasNonPermittedStatusError(X509ChainStatus[] chainStatuses, out X509ChainStatusFlags[] nonPermittedStatusFlags)
    {
        // Each status is compared as a whole value, so only statuses exactly equal to
        // OfflineRevocation or RevocationStatusUnknown are dropped.
        nonPermittedStatusFlags =
            chainStatuses
                .Select(s => s.Status)
                .Where(status => status != X509ChainStatusFlags.OfflineRevocation && status != X509ChainStatusFlags.RevocationStatusUnknown)
                .ToArray();

        return nonPermittedStatusFlags.Any();
    }

    /// <summary>
    /// Exact ordinal comparison of the full distinguished name; any change in order, spacing or
    /// case fails.
    /// </summary>
    private static bool IncorrectSubjectNameOnCertificate(X509Certificate2 certificate) => certificate.SubjectName.Name != CorrectAxisSubjectName;

    /// <summary>
    /// Verifies the file's Authenticode signature against its content, with no revocation check and
    /// no network request, like the chain check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsFileSignatureValid(string filePath)
    {
        var fileInfo = new WinTrustFileInfo { StructSize = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
        // The file info goes into unmanaged memory because WinTrustData refers to it by pointer.
        IntPtr fileInfoPointer = Marshal.AllocHGlobal(fileInfo.StructSize);
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var trustData = new WinTrustData
            {
                StructSize = Marshal.SizeOf<WinTrustData>(),
                UiChoice = WtdUiNone,
                UnionChoice = WtdChoiceFile,
                FileInfo = fileInfoPointer,
                ProvFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval
            };
            // No window handle is given; a return value of zero counts as a verified signature,
            // and any other value as invalid.
            return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref trustData) == 0;
        }
        finally
        {
            // DestroyStructure frees the marshaled path string before FreeHGlobal releases the
            // block itself.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
            Marshal.FreeHGlobal(fileInfoPointer);
        }
    }

    /// <summary>
    /// Values passed to WinVerifyTrust: the first two set the UI and union choice, and the last two
    /// are combined with a bitwise OR into ProvFlags.
    /// </summary>
    private const int WtdUiNone = 2;
    private const int WtdChoiceFile = 1;
    private const int WtdRevocationCheckNone = 0x10;
    private const int WtdCacheOnlyUrlRetrieval = 0x1000;
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    /// <summary>
    /// Unicode marshaling makes FilePath a wide-character string, and sequential layout keeps the
    /// declared field order for native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int StructSize;
        public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Fields stay in declared order; fields not set above keep their default of zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr FileInfo;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProvFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }
}
