using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RenbeNia.Services.Security;

/// <summary>
/// Checks a manifest's RSA signature (PKCS#1 v1.5 over SHA-256, base64) against the embedded public
/// key. The signed bytes are the manifest JSON without its "signature" member, written compactly
/// as UTF-8.
/// </summary>
public sealed class RsaSignatureService : ISignatureService
{
    private readonly RSA _rsa;
    private readonly object _gate = new();

    /// <param name="publicKeyPem">Test-only override; null uses <see cref="EmbeddedKeys.PublicKeyPem"/>.</param>
    public RsaSignatureService(string? publicKeyPem = null)
    {
        _rsa = ImportPublicKey(publicKeyPem);
    }

    /// <summary>Malformed JSON, a malformed signature or a mismatch all give false.</summary>
    public bool VerifyManifestSignature(string manifestJson, string signature)
    {
        try
        {
            if (JsonNode.Parse(manifestJson) is not JsonObject manifest)
                return false;
            manifest.Remove("signature");
            var signedBytes = Encoding.UTF8.GetBytes(manifest.ToJsonString());
            var signatureBytes = Convert.FromBase64String(signature);
            // One RSA instance serves the parallel manifest fetches, so verifications take turns.
            lock (_gate)
                return _rsa.VerifyData(signedBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public string GetPublicKeyFingerprint() => Fingerprint(_rsa);

    internal static RSA ImportPublicKey(string? publicKeyPem)
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem ?? EmbeddedKeys.PublicKeyPem);
        return rsa;
    }

    /// <summary>Lowercase hex SHA-256 of the key's SubjectPublicKeyInfo.</summary>
    internal static string Fingerprint(RSA rsa) =>
        Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
}
