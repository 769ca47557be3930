using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenbeNia.Models;

/// <summary>
/// One file in a game manifest, with the fields named as they appear in the manifest JSON.
/// </summary>
public record FileManifestEntry
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    /// <summary>
    /// Hex digest in the "sha256" field; the property name differs from the JSON name.
    /// </summary>
    [JsonPropertyName("sha256")]
    public required string Hash { get; init; }

    /// <summary>
    /// Uncompressed size in bytes, used for the on-disk total.
    /// </summary>
    [JsonPropertyName("size")]
    public required long Size { get; init; }

    // Compressed size for download (full files and deltas)
    [JsonPropertyName("compressedSize")]
    public long? CompressedSize { get; init; }

    // Whether the full file is compressed before download
    [JsonPropertyName("isCompressed")]
    public bool IsCompressed { get; init; } = false;

    // Whether this is a delta (binary patch) instead of full file
    [JsonPropertyName("isDelta")]
    public bool IsDelta { get; init; } = false;

    // Hash of the base file this delta patches
    [JsonPropertyName("deltaBase")]
    public string? DeltaBaseHash { get; init; }

    // Chunks for direct-to-position download
    [JsonPropertyName("chunks")]
    public IReadOnlyList<ChunkInfo>? Chunks { get; init; }

    // Which update group this file belongs to
    [JsonPropertyName("component")]
    public string? Component { get; init; }
}

/// <summary>
/// A byte range of a file; Offset is a long for files over 2 GB, while a single chunk stays under
/// int range.
/// </summary>
public record ChunkInfo
{
    [JsonPropertyName("offset")]
    public required long Offset { get; init; }

    [JsonPropertyName("size")]
    public required int Size { get; init; }

    // SHA256 hash of this chunk's data
    [JsonPropertyName("sha256")]
    public string? Hash { get; init; }
}
