using System.Collections.Generic;
using System.Linq;
using RenbeNia.Services.Abstractions;

namespace RenbeNia.Models;

/// <summary>
/// Static catalogue of available game builds.
/// </summary>
public static class BuildsConfig
{
    /// <summary>
    /// Default value of <c>LauncherSettings.ActiveBuild</c>.
    /// </summary>
    public const string DefaultSlug = "standard";

    /// <summary>
    /// Slugs must be unique: the set below would silently drop a duplicate, and settings key
    /// installed versions by slug.
    /// </summary>
    public static readonly IReadOnlyList<BuildInfo> Builds = new List<BuildInfo>
    {
        new("standard", "Стандартна",   "Базова збірка гри"),
        new("graphics", "Графіка+",     "Збірка з покращеною графікою"),
    };

    /// <summary>Quick lookup of the build slugs.</summary>
    public static readonly IReadOnlySet<string> Slugs = new HashSet<string>(
        Builds.Select(b => b.Slug));
}
