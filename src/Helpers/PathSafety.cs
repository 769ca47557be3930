using System.IO;

namespace RenbeNia.Helpers;

/// <summary>
/// Shared path helpers: confinement to the managed game directory plus install-mode resolution.
/// </summary>
public static class PathSafety
{
    /// <summary>The folder the install lives in: <c>&lt;location&gt;\BrataVia</c>.</summary>
    public const string GameFolderName = "BrataVia";

    /// <summary>
    /// True when <paramref name="candidate"/> resolves to a path inside <paramref name="root"/>.
    /// Blocks path traversal and absolute-path redirects from attacker-controlled data.
    /// </summary>
    public static bool IsInside(string root, string candidate)
    {
        // Empty, rooted and malformed candidates all give false, never an exception.
        if (string.IsNullOrEmpty(candidate)) return false;
        // This is a candidate-relative-path check only. Path.Combine treats a rooted second
        // segment as a replacement, not a join, so an absolute candidate such as C:\Windows\x
        // would otherwise combine to itself and look like it is inside root.
        if (Path.IsPathRooted(candidate)) return false;

        // Trimming and re-adding one separator makes "C:\game" and "C:\game\" compare alike, and
        // stops "C:\game2" from matching as a prefix of "C:\game".
        var fullRoot = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullRootPrefix = fullRoot + Path.DirectorySeparatorChar;
        string fullCandidate;
        try
        {
            // GetFullPath collapses "..", so "a\..\..\x" resolves outside the root and fails the
            // prefix test.
            fullCandidate = Path.GetFullPath(Path.Combine(fullRootPrefix, candidate));
        }
        catch
        {
            return false;
        }

        // Exactly the directory itself is not "inside" it: callers join onto a per-entry
        // relative path, so resolving to the directory's own path is a degenerate input,
        // never a legitimate file location.
        if (string.Equals(fullCandidate + Path.DirectorySeparatorChar, fullRootPrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        // The comparison ignores case, as Windows file names do.
        return fullCandidate.StartsWith(fullRootPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Appends <c>BrataVia</c> to a user-chosen folder, so the game's files stop landing in
    /// the root of a shared folder like Desktop.
    /// Idempotent: a path that already ends in the folder name comes back unchanged.
    /// </summary>
    public static string EnsureGameSubfolder(string? chosen, string folderName = GameFolderName)
    {
        // Null or blank input comes back unchanged; callers must check before using it as a path.
        if (string.IsNullOrWhiteSpace(chosen)) return chosen!;
        var trimmed = Path.TrimEndingDirectorySeparator(chosen);
        // Example: "D:\Games\BrataVia\" stays "D:\Games\BrataVia", while "D:\Desktop" becomes
        // "D:\Desktop\BrataVia".
        return string.Equals(Path.GetFileName(trimmed), folderName, StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : Path.Combine(chosen, folderName);
    }

    /// <summary>
    /// Default game location for the current process. <paramref name="baseDir"/> is the
    /// launcher's own assembly directory.
    ///
    /// Installed launchers live at <c>&lt;location&gt;\current</c>, next to an
    /// <c>Update.exe</c>; the default then sits beside the managed <c>current</c> tree as
    /// <c>&lt;location&gt;\bin</c>.
    ///
    /// Anything else — a dev build running from the source tree, a portable copy — keeps
    /// <c>bin</c> inside the base directory.
    /// </summary>
    public static string GetDefaultGamePath(string baseDir, bool isVelopackInstall)
    {
        // Trimming first makes GetDirectoryName return the parent of "current" and not "current"
        // itself.
        var trimmedBase = Path.TrimEndingDirectorySeparator(baseDir);
        if (isVelopackInstall)
        {
            // Example: a base of "C:\L\current" gives "C:\L\bin". A base at a drive root has no
            // parent and falls through to the base directory.
            var location = Path.GetDirectoryName(trimmedBase);
            if (!string.IsNullOrEmpty(location))
                return Path.Combine(location, "bin");
        }
        return Path.Combine(trimmedBase, "bin");
    }

    /// <summary>
    /// Where launcher diagnostic logs are written, per install layout:
    ///
    /// • Installed (Velopack): <c>%LocalAppData%\RenbeNia\logs</c>, outside the
    ///   install tree so the logs survive self-updates.
    ///
    /// • Dev/portable: <c>&lt;baseDir&gt;\logs</c>.
    /// </summary>
    public static string GetLogDir(string baseDir, bool isVelopackInstall)
    {
        if (isVelopackInstall)
        {
            // May be empty when no profile folder is available; the base-dir path is then used
            // even for installs.
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(local))
                return Path.Combine(local, "RenbeNia", "logs");
        }
        return Path.Combine(Path.TrimEndingDirectorySeparator(baseDir), "logs");
    }

    /// <summary>
    /// True when <paramref name="path"/> resolves to a drive root (<c>C:\</c>), where the
    /// <see cref="PathSafety"/> confinement check collapses to "anywhere on the drive" —
    /// callers reject this for any managed destination.
    /// </summary>
    public static bool IsDriveRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Relative input resolves against the current directory; invalid paths throw and give
            // false.
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            return !string.IsNullOrEmpty(root) &&
                string.Equals(Path.TrimEndingDirectorySeparator(full),
                              Path.TrimEndingDirectorySeparator(root),
                              StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the running process is a Velopack install: the parent of its base
    /// directory holds an <c>Update.exe</c>.
    /// </summary>
    public static bool IsVelopackInstall(string baseDir)
    {
        try
        {
            var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(baseDir));
            // The same rule as GetDefaultGamePath's layout: Update.exe sits in the parent of the
            // base directory.
            return !string.IsNullOrEmpty(parent) && File.Exists(Path.Combine(parent, "Update.exe"));
        }
        catch
        {
            return false;
        }
    }
}
