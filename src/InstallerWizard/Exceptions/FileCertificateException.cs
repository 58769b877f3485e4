using System;
using System.Security.Cryptography.X509Certificates;

namespace CameraStation.OnlineInstaller.InstallerWizard.Exceptions;

/// <summary>
/// Represents an exception that is thrown when there is a problem with a certificate.
/// </summary>
internal class FileCertificateException : Exception
{
    /// <summary>
    /// Defaults to an empty array, so readers never need a null check.
    /// </summary>
    public X509ChainStatusFlags[] X509ChainStatusFlags { get; } = [];

    public FileCertificateException(string message) : base(message)
    {}

    /// <summary>
    /// Carries the chain status flags that caused the certificate check to fail.
    /// </summary>
    public FileCertificateException(string message, X509ChainStatusFlags[] x509ChainStatusFlags) : base(message)
    {
        X509ChainStatusFlags = x509ChainStatusFlags;
    }

    public FileCertificateException(string message, Exception innerException) : base(message, innerException)
    {}
}
