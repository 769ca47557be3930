namespace RenbeNia.Services.Abstractions;

/// <summary>
/// Represents progress of launcher update operations.
/// </summary>
public record LauncherUpdateProgress
{
    /// <summary>
    /// Percentage complete (0-100).
    /// </summary>
    public int ProgressPercent { get; init; }

    /// <summary>
    /// Status message describing current operation.
    /// </summary>
    public string Status { get; init; } = string.Empty;
}
