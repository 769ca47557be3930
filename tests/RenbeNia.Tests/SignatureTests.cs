/*
 * Checks that manifests and release files are accepted only with a valid RSA signature from the
 * test key. A loopback server returns whatever _manifestBody holds, and ManifestService fetches
 * and verifies it. The release tests pass a file and a JSON sidecar to RsaReleaseSignatureService.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using RenbeNia.Services.Implementations;
using RenbeNia.Services.Security;
using Xunit;

namespace RenbeNia.Tests;

public class SignatureTests : IDisposable
{
    private readonly TestSigner _signer = new();
    private readonly TempDir _dir = new();
    /// <summary>
    /// The server handler reads this at request time, so each test sets it before fetching.
    /// </summary>
    private string _manifestBody = string.Empty;
    private readonly LoopbackHttpServer _server;

    public SignatureTests()
    {
        _server = new LoopbackHttpServer(context => LoopbackHttpServer.RespondAsync(context, 200, _manifestBody));
    }

    /// <summary>
    /// Each call builds a fresh service whose verifier holds only this test's signer key.
    /// </summary>
    private ManifestService Manifests() => new(
        new R2StorageProvider(new HttpClient(), NullLogger<R2StorageProvider>.Instance, _server.Url + "/api/v1", _server.Url),
        new HttpClient(),
        NullLogger<ManifestService>.Instance,
        new RsaSignatureService(_signer.PublicKeyPem),
        localManifestDirectory: _dir.Path);

    [Fact]
    public async Task Manifest_signed_with_the_key_is_accepted()
    {
        // The Cyrillic path checks that non-ASCII names survive signing and verification.
        _manifestBody = _signer.SignedManifest("2.0.0", ("gta_sa.exe", "exe"), ("Текстури/фон.txd", "txd"));

        var manifest = await Manifests().GetLatestManifestAsync("standard");

        Assert.Equal("2.0.0", manifest.Version);
        Assert.Equal(2, manifest.Files.Count);
        // Requesting build "standard" has to hit exactly one URL, with that build in its path.
        Assert.Equal("/api/v1/update/manifest/standard/latest", Assert.Single(_server.Requests).Path);
    }

    [Fact]
    public async Task Manifest_with_a_changed_hash_or_without_a_signature_is_refused()
    {
        var signed = JsonNode.Parse(_signer.SignedManifest("2.0.0", ("gta_sa.exe", "exe")))!.AsObject();
        // Changing a file hash after signing makes the JSON differ from what was signed, so
        // verification fails and the fetch throws.
        signed["files"]![0]!["sha256"] = TestSigner.Sha256("tampered");
        _manifestBody = signed.ToJsonString();
        await Assert.ThrowsAsync<InvalidOperationException>(() => Manifests().GetLatestManifestAsync("standard"));

        _manifestBody = TestSigner.UnsignedManifest("2.0.0", ("gta_sa.exe", "exe")).ToJsonString();
        await Assert.ThrowsAsync<InvalidOperationException>(() => Manifests().GetLatestManifestAsync("standard"));
    }

    [Fact]
    public void Malformed_input_gives_false_and_another_key_fails()
    {
        var json = _signer.SignedManifest("1.0.0", ("a.txt", "a"));
        var signature = JsonNode.Parse(json)!["signature"]!.GetValue<string>();

        // A signature that is not valid Base64 is expected to yield false rather than throw.
        Assert.False(new RsaSignatureService(_signer.PublicKeyPem).VerifyManifestSignature(json, "not base64!"));
        // The parameterless constructor holds a key other than this signer's, so a genuine
        // signature still fails.
        Assert.False(new RsaSignatureService().VerifyManifestSignature(json, signature));
    }

    [Fact]
    public async Task Release_file_verifies_only_with_a_good_sidecar()
    {
        var service = new RsaReleaseSignatureService(_signer.PublicKeyPem);
        var data = new byte[4096];
        Random.Shared.NextBytes(data);
        var file = Path.Combine(_dir.Path, "Setup.exe");
        await File.WriteAllBytesAsync(file, data);
        var sidecar = _signer.Sidecar(data);

        Assert.True(await service.VerifyReleaseFileAsync(file, sidecar));
        // A fingerprint of 64 'a's has the length of a SHA-256 hex string but does not match the
        // key, so the check fails though the signature itself is right.
        Assert.False(await service.VerifyReleaseFileAsync(file, _signer.Sidecar(data, fingerprint: new string('a', 64))));
        Assert.False(await service.VerifyReleaseFileAsync(file, "not json"));
        Assert.False(await service.VerifyReleaseFileAsync(Path.Combine(_dir.Path, "missing.exe"), sidecar));

        // Changing byte 100 after signing means the stored signature no longer matches the file.
        data[100] ^= 0xFF;
        await File.WriteAllBytesAsync(file, data);
        Assert.False(await service.VerifyReleaseFileAsync(file, sidecar));
    }

    public void Dispose()
    {
        _server.Dispose();
        _dir.Dispose();
    }
}
