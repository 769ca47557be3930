/*
 * Verifies a signature on manifest JSON and reports the public key fingerprint.
 */
namespace RenbeNia.Services.Security;

public interface ISignatureService
{
    bool VerifyManifestSignature(string manifestJson, string signature);
    string GetPublicKeyFingerprint();
}
