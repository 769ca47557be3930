/*
 * Shared fixtures for the tests. They provide a loopback HTTP server that records requests, a
 * settings service whose registry is a dictionary, and temp folders. An RSA signer produces the
 * manifests, sidecars and hashes the services verify. The test classes that own the servers and
 * folders dispose them, and each signer's key lives only for its instance.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using RenbeNia.Services.Implementations;

namespace RenbeNia.Tests;

/// <summary>A request as the loopback server saw it.</summary>
internal sealed record RecordedRequest(string Method, string Path, WebHeaderCollection Headers, byte[] Body);

/// <summary>HTTP server on 127.0.0.1 that answers every request through the test's handler.</summary>
internal sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerContext, Task> _handler;

    /// <summary>
    /// The port comes from FreeTcpPort and is bound again by the listener afterwards. Accepting
    /// runs on a background task, so the constructor returns once the listener has started.
    /// </summary>
    public LoopbackHttpServer(Func<HttpListenerContext, Task> handler)
    {
        _handler = handler;
        Url = $"http://127.0.0.1:{FreeTcpPort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public string Url { get; }

    /// <summary>
    /// Filled from concurrent handler tasks, in the order the requests finished reading their
    /// bodies.
    /// </summary>
    public ConcurrentQueue<RecordedRequest> Requests { get; } = new();

    public static async Task RespondAsync(HttpListenerContext context, int status, byte[]? body = null)
    {
        // Status and ContentLength64 are set before writing, since HttpListener sends the headers
        // with the first write. A null body is sent as zero bytes.
        context.Response.StatusCode = status;
        body ??= Array.Empty<byte>();
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
    }

    public static Task RespondAsync(HttpListenerContext context, int status, string body) =>
        RespondAsync(context, status, Encoding.UTF8.GetBytes(body));

    /// <summary>
    /// Runs until the listener stops; GetContextAsync then throws, and the loop returns.
    /// </summary>
    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            // Each request runs on its own task, so a slow handler does not hold up accepting the
            // next one.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var body = new MemoryStream();
                    await context.Request.InputStream.CopyToAsync(body);
                    // The request is recorded before the handler runs, so it is in Requests even
                    // if the handler throws.
                    Requests.Enqueue(new RecordedRequest(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                        (WebHeaderCollection)context.Request.Headers, body.ToArray()));
                    await _handler(context);
                }
                catch { }
                finally
                {
                    // The response is closed whatever the handler did, so a throwing handler still
                    // ends the exchange; errors from closing are ignored.
                    try { context.Response.Close(); } catch { }
                }
            });
        }
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is read and then released. It is free at
    /// return but not reserved.
    /// </summary>
    public static int FreeTcpPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        // Stopping ends the accept loop; errors during shutdown are ignored.
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}

/// <summary>RegistrySettingsService with its registry accessors over a dictionary (Linux has no registry).</summary>
internal sealed class DictionarySettingsService : RegistrySettingsService
{
    /// <summary>
    /// Pass an existing dictionary to seed values, or to reopen what another instance saved.
    /// </summary>
    public DictionarySettingsService(Dictionary<string, object>? values = null)
        : base(NullLogger<RegistrySettingsService>.Instance)
    {
        Values = values ?? new Dictionary<string, object>();
    }

    public Dictionary<string, object> Values { get; }

    /// <summary>
    /// A name not in the dictionary reads as null.
    /// </summary>
    protected override object? GetRegistryValue(string name) => Values.TryGetValue(name, out var value) ? value : null;

    protected override void SetRegistryValue(string name, object value) => Values[name] = value;
}

/// <summary>A folder under the temp directory, removed on dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public TempDir()
    {
        // A GUID suffix gives each instance its own folder, even when tests run in parallel.
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renbenia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    /// <summary>
    /// Creates any parent folders of relativePath first, then writes the text and returns the full
    /// path.
    /// </summary>
    public string Write(string relativePath, string content)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        // Deletion errors, such as a file still held open, are ignored.
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}

/// <summary>Signs manifests and files with a key made for the test, as the release pipeline does.</summary>
internal sealed class TestSigner
{
    /// <summary>
    /// A fresh 2048-bit key per instance, so one TestSigner's signatures fail against another's
    /// public key.
    /// </summary>
    private readonly RSA _key = RSA.Create(2048);

    public string PublicKeyPem => _key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Lowercase hex SHA-256 of the DER public key info, 64 characters; Sidecar uses it as the
    /// default fingerprint.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(_key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    public static string Sha256(string content) => Sha256Bytes(Encoding.UTF8.GetBytes(content));

    /// <summary>
    /// Lowercase hex is the form manifests and hash headers are compared in.
    /// </summary>
    public static string Sha256Bytes(byte[] content) => Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

    /// <summary>Manifest JSON for (path, content) pairs, signed over its compact form without "signature".</summary>
    public string SignedManifest(string version, params (string Path, string Content)[] files) =>
        Sign(UnsignedManifest(version, files));

    /// <summary>
    /// Size is the UTF-8 byte count, so it stays right for non-ASCII content; buildNumber is always
    /// 1.
    /// </summary>
    public static JsonObject UnsignedManifest(string version, params (string Path, string Content)[] files)
    {
        var list = new JsonArray();
        foreach (var (path, content) in files)
            list.Add(new JsonObject { ["path"] = path, ["sha256"] = Sha256(content), ["size"] = Encoding.UTF8.GetByteCount(content) });
        return new JsonObject { ["version"] = version, ["buildNumber"] = 1, ["files"] = list };
    }

    public string Sign(JsonObject manifest)
    {
        // The signature covers the compact JSON before the "signature" key exists. Checking it
        // means removing that key and serializing in the same compact form.
        var signature = _key.SignData(Encoding.UTF8.GetBytes(manifest.ToJsonString()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        manifest["signature"] = Convert.ToBase64String(signature);
        return manifest.ToJsonString();
    }

    /// <summary>
    /// Signs the raw bytes with SHA-256 and PKCS#1 v1.5. The fingerprint argument replaces the
    /// key's own, to build a sidecar that names another key.
    /// </summary>
    public string Sidecar(byte[] data, string? fingerprint = null) => new JsonObject
    {
        ["signature"] = Convert.ToBase64String(_key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        ["fingerprint"] = fingerprint ?? Fingerprint,
    }.ToJsonString();
}
