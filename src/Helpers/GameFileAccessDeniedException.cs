namespace RenbeNia.Helpers;

/// <summary>
/// The OS refused to write or delete a game file.
/// </summary>
public sealed class GameFileAccessDeniedException : IOException
{
    /// <summary>
    /// Derives from IOException, so catch blocks for IOException also catch it unless they test for
    /// this type first.
    /// </summary>
    public GameFileAccessDeniedException(string message) : base(message)
    {
    }
}
