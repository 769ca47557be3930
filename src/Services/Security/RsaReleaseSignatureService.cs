using System.Security.Cryptography;
using System.Text.Json;

namespace RenbeNia.Services.Security;

/// <summary>
/// Checks a release file (installer or update package) against its ".sig" sidecar:
/// {"signature": base64 RSA PKCS#1 v1.5 SHA-256 over the file's bytes, "fingerprint": the signing
/// key's fingerprint}. Only the embedded key's signatures pass.
/// </summary>
public sealed class RsaReleaseSignatureService : IReleaseSignatureService
{
    private readonly RSA _rsa;

    /// <param name="publicKeyPem">Test-only override; null uses <see cref="EmbeddedKeys.PublicKeyPem"/>.</param>
    public RsaReleaseSignatureService(string? publicKeyPem = null)
    {
        _rsa = RsaSignatureService.ImportPublicKey(publicKeyPem);
        ExpectedFingerprint = RsaSignatureService.Fingerprint(_rsa);
    }

    public string ExpectedFingerprint { get; }

    /// <summary>A missing or malformed sidecar, another key's fingerprint or a mismatch all give false.</summary>
    public async Task<bool> VerifyReleaseFileAsync(string filePath, string sigJson)
    {
        try
        {
            using var sidecar = JsonDocument.Parse(sigJson);
            var signature = sidecar.RootElement.GetProperty("signature").GetString();
            var fingerprint = sidecar.RootElement.GetProperty("fingerprint").GetString();
            if (string.IsNullOrEmpty(signature) || !string.Equals(fingerprint, ExpectedFingerprint, StringComparison.OrdinalIgnoreCase))
                return false;

            // The file is hashed as it is on disk, so what is verified is what gets run.
            byte[] hash;
            await using (var stream = File.OpenRead(filePath))
            {
                hash = await SHA256.HashDataAsync(stream);
            }
            lock (_rsa)
                return _rsa.VerifyHash(hash, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
