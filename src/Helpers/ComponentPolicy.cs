namespace RenbeNia.Helpers;

using RenbeNia.Models;

/// <summary>
/// Client-side policy for optional components. Manifest files may be tagged with a
/// Component id. The launcher resolves which components the user has enabled and treats
/// the files of every other component as if they did not exist.
///
/// Known component ids:
///   cef      — embedded Chromium, enabled through the launcher settings.
/// </summary>
public static class ComponentPolicy
{
    /// <summary>
    /// Component ids are matched case-insensitively by the set built in EnabledComponents, so a
    /// manifest tag of "CEF" still counts as this component.
    /// </summary>
    public const string CefComponent = "cef";

    /// <summary>The component ids this install should treat as present.</summary>
    public static ISet<string> EnabledComponents(LauncherSettings settings)
    {
        // A fresh set on every call; callers that change settings must call again to see the
        // change.
        var enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (settings.CefEnabled) enabled.Add(CefComponent);
        return enabled;
    }

    /// <summary>An untagged file always participates.</summary>
    public static bool IsActive(FileManifestEntry file, ISet<string> enabledComponents)
        => string.IsNullOrEmpty(file.Component) || enabledComponents.Contains(file.Component);

    /// <summary>
    /// Untagged files plus tagged files whose component is enabled. Together with InactiveFiles
    /// this splits the manifest with no file in both lists.
    /// </summary>
    public static IReadOnlyList<FileManifestEntry> ActiveFiles(
        GameManifest manifest, ISet<string> enabledComponents)
        => manifest.Files.Where(f => IsActive(f, enabledComponents)).ToList();

    /// <summary>
    /// Tagged files belonging to components this install does NOT have enabled.
    /// </summary>
    public static IReadOnlyList<FileManifestEntry> InactiveFiles(
        GameManifest manifest, ISet<string> enabledComponents)
        => manifest.Files
            .Where(f => !string.IsNullOrEmpty(f.Component) && !enabledComponents.Contains(f.Component!))
            .ToList();
}
