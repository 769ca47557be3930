using System;

namespace RenbeNia.Helpers;

/// <summary>
/// Classifies a manifest entry so the launcher treats mutable runtime files (logs) as
/// user data rather than installed content.
/// </summary>
public static class ManagedFileFilter
{
    /// <summary>
    /// True when <paramref name="path"/> is a mutable runtime file the launcher must not
    /// verify, repair, or delete: any file with the <c>.log</c> extension.
    /// </summary>
    public static bool IsMutableRuntimeFile(string path)
        => !string.IsNullOrEmpty(path) &&
           path.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
}
