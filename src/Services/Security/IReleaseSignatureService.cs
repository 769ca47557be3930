/*
 * Checks a release file against signature JSON and gives an expected fingerprint.
 */
using System.Threading.Tasks;

namespace RenbeNia.Services.Security;

public interface IReleaseSignatureService
{
    Task<bool> VerifyReleaseFileAsync(string filePath, string sigJson);
    string ExpectedFingerprint { get; }
}
