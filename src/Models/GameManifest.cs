/*
 * Describes one game release as read from JSON: version and build data, optional signature fields,
 * the files to install, the paths to delete and the directories. It also computes two byte totals
 * from the file list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenbeNia.Models;

public record GameManifest
{
    [JsonPropertyName("version")]
    public required string Version { get; init; }
    
    [JsonPropertyName("buildNumber")]
    public int BuildNumber { get; init; }
    
    [JsonPropertyName("releaseDate")]
    public DateTime ReleaseDate { get; init; }
    
    [JsonPropertyName("minimumLauncherVersion")]
    public string? MinimumLauncherVersion { get; init; }
    [JsonPropertyName("signature")]
    public string? Signature { get; init; }
    
    [JsonPropertyName("publicKeyFingerprint")]
    public string? PublicKeyFingerprint { get; init; }

    /// <summary>
    /// Required, so a manifest without "files" fails to deserialize. TotalSize and
    /// TotalDownloadSize sum over this list, so an empty list gives zero for both.
    /// </summary>
    [JsonPropertyName("files")]
    public required IReadOnlyList<FileManifestEntry> Files { get; init; }
    
    /// <summary>
    /// Optional: null when the JSON has no "deleteFiles", so callers must check for null before
    /// iterating.
    /// </summary>
    [JsonPropertyName("deleteFiles")]
    public IReadOnlyList<string>? FilesToDelete { get; init; }

    [JsonPropertyName("directories")]
    public IReadOnlyList<string>? Directories { get; init; }

    /// <summary>Sum of <c>Size</c> across all files — the on-disk total for a fresh install.</summary>
    public long TotalSize => Files.Sum(f => f.Size);

    /// <summary>Sum of <c>CompressedSize ?? Size</c> — the network total to download.</summary>
    public long TotalDownloadSize => Files.Sum(f => f.CompressedSize ?? f.Size);
}
