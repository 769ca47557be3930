/*
 * Launches the game from given options, tells whether it is running and gives its process id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RenbeNia.Services.Abstractions;

public interface IGameLauncherService
{
    Task<GameLaunchResult> LaunchGameAsync(GameLaunchOptions options, CancellationToken ct = default);
    bool IsGameRunning();
    /// <summary>
    /// Null when no process id is available.
    /// </summary>
    int? GetGameProcessId();
}
