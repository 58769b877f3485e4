/*
 * Supplies the telemetry instrumentation key for a deployment environment by picking that
 * environment's encrypted constant and decrypting it with AES. The AES key and IV are derived
 * again on every call from a run-length-encoded secret plus a salt, so Encrypt and TryDecrypt
 * agree as long as those constants do. A decryption failure becomes an assertion exception in
 * GetInstrumentationKey.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Axis.Core.Contracts;
using Axis.Core.DependencyInjection;
using Axis.Core.Logging;
using CameraStation.OnlineInstaller.Telemetering.Environments;

namespace CameraStation.OnlineInstaller.Telemetering.Private;

[SingleInstance]
internal class InstrumentationKeyService : IInstrumentationKeyService
{
    private const string EncryptionSalt = "<ENCRYPTION_SALT>";
    private const string AcsInsightsDevInstrumentationKey = "<ENCRYPTED_DEV_INSTRUMENTATION_KEY>";
    private const string AcsInsightsTestInstrumentationKey = "<ENCRYPTED_TEST_INSTRUMENTATION_KEY>";
    private const string AcsInsightsProdInstrumentationKey = "<ENCRYPTED_PROD_INSTRUMENTATION_KEY>";

    public string GetInstrumentationKey(DeploymentEnvironment deploymentEnvironment)
    {
        // An unknown environment throws from GetEncryptedInstrumentationKey before decryption is
        // tried, so only decryption failures reach the throw below.
        if (TryDecrypt(
            GetEncryptedInstrumentationKey(deploymentEnvironment), out string instrumentationKey))
        {
            return instrumentationKey;
        }

        throw Asserter.FailException("The instrumentation key for the current deployment environment: " +
                                     $"\"{deploymentEnvironment}\" could not be decrypted.");
    }

    /// <summary>
    /// Inverse of TryDecrypt: encodes the text as UTF-16, encrypts it with AES and PKCS7 padding,
    /// then converts it to Base64. Null or empty text is returned unchanged, which matches
    /// TryDecrypt's handling.
    /// </summary>
    internal static string Encrypt(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        using var aes = Aes.Create();
        aes.Padding = PaddingMode.PKCS7;

        (byte[] key, byte[] iv) = BuildEncryptionKey();

        ICryptoTransform cryptoTransform = aes.CreateEncryptor(key, iv);

        using var ms = new MemoryStream();
        // The writers must be disposed before ToArray so the CryptoStream flushes its final padded
        // block. Reading ms any earlier would lose that block.
        using (var cs = new CryptoStream(ms, cryptoTransform, CryptoStreamMode.Write))
        using (var sw = new StreamWriter(cs, Encoding.Unicode))
        {
            sw.Write(text);
        }

        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Null or empty input counts as success and is returned as is. Bad Base64, a wrong key or
    /// broken padding throws inside the try. The exception is logged and reported as false with a
    /// null result.
    /// </summary>
    internal static bool TryDecrypt(string text, out string decryptedText)
    {
        if (string.IsNullOrEmpty(text))
        {
            decryptedText = text;
            return true;
        }

        try
        {
            using var aes = Aes.Create();
            aes.Padding = PaddingMode.PKCS7;

            (byte[] key, byte[] iv) = BuildEncryptionKey();

            ICryptoTransform cryptoTransform = aes.CreateDecryptor(key, iv);

            using var ms = new MemoryStream(Convert.FromBase64String(text));
            using var cs = new CryptoStream(ms, cryptoTransform, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs, Encoding.Unicode);

            decryptedText = sr.ReadToEnd();
            return true;
        }
        catch (Exception e)
        {
            Log.Info($"Unable to decrypt string: {e}");
            decryptedText = null;
            return false;
        }
    }

    private static string GetEncryptedInstrumentationKey(DeploymentEnvironment deploymentEnvironment)
    {
        switch (deploymentEnvironment)
        {
            case DeploymentEnvironment.Production:
                Log.Info("Using Production telemetry key");
                return AcsInsightsProdInstrumentationKey;
            case DeploymentEnvironment.Development:
                Log.Info("Using Dev telemetry key");
                return AcsInsightsDevInstrumentationKey;
            case DeploymentEnvironment.Test:
                Log.Info("Using test telemetry key");
                return AcsInsightsTestInstrumentationKey;

            default:
                throw Asserter.FailException($"{deploymentEnvironment} has unexpected state");
        }
    }

    /// <summary>
    /// The PBKDF2 salt is the SHA-256 hash of the secret's length written as decimal ASCII, so a
    /// 40-character secret hashes "40". 1000 SHA-1 iterations give 48 bytes: the first 32 are the
    /// AES-256 key and the last 16 are the IV.
    /// </summary>
    private static (byte[] key, byte[] iv) BuildEncryptionKey()
    {
        string secret = GetSecret(
            "<ENCODED_SECRET>") +
            EncryptionSalt;

        byte[] secretHash = SHA256.HashData(Encoding.ASCII.GetBytes(secret.Length.ToString(CultureInfo.InvariantCulture)));
        byte[] rfcSecret = Rfc2898DeriveBytes.Pbkdf2(secret, secretHash, 1000, HashAlgorithmName.SHA1, 48);

        byte[] key = rfcSecret[..32];
        byte[] iv = rfcSecret[32..48];

        return (key, iv);
    }

    /// <summary>
    /// Reads run-length fields. A digit outside a run sets how many following characters to copy,
    /// and other characters outside a run are skipped. Digits inside a run are copied, not parsed,
    /// so "x2abc1d" yields "abd".
    /// </summary>
    private static string GetSecret(string body)
    {
        string secret = string.Empty;
        int charactersToCopy = 0;
        foreach (char c in body)
        {
            if (charactersToCopy > 0)
            {
                secret += c;
                charactersToCopy--;
            }
            else if (int.TryParse(c.ToString(), out int runLength))
            {
                charactersToCopy += runLength;
            }
        }

        return secret;
    }
}
