using System;
using System.Security.Cryptography;
using System.Text.Json;
using AdProvisioningTool.Core.Models.Licensing;

namespace AdProvisioningTool.Core.Security;

/// <summary>
/// Checks a licence file's ECDSA P-256 / SHA-256 signature. The signed bytes are the payload as
/// System.Text.Json writes it by default, so signer and verifier agree on one layout.
/// </summary>
public static class LicenseSignatureVerifier
{
    /// <summary>
    /// publicKey is a base64 SubjectPublicKeyInfo. A signature that is not base64, or does not
    /// match, gives false.
    /// </summary>
    public static bool Verify(SignedLicenseFile license, string publicKey)
    {
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(license.Signature ?? string.Empty);
        }
        catch (FormatException)
        {
            return false;
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        return signature.Length > 0
            && key.VerifyData(JsonSerializer.SerializeToUtf8Bytes(license.Payload), signature, HashAlgorithmName.SHA256);
    }
}
