namespace RenbeNia.Services.Abstractions;

/// <summary>
/// Represents the outcome of a game launch attempt.
/// </summary>
public record GameLaunchResult
{
    /// <summary>
    /// Whether the game launched successfully.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Error details if launch failed, otherwise null.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// The launched game's process ID if successful, otherwise null.
    /// </summary>
    public int? ProcessId { get; init; }

    /// <summary>
    /// Categorical failure reason for user-facing error messages.
    /// </summary>
    public LaunchFailureReason Reason { get; init; }
}
