/*
 * A launch into an empty folder, and then into one holding only the game executable, must each
 * fail with FileMissing. Each message names the first required file that is absent.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RenbeNia.Services.Abstractions;
using RenbeNia.Services.Implementations;
using Xunit;

namespace RenbeNia.Tests;

public class GameLauncherTests
{
    [Fact]
    public async Task Missing_game_or_client_fails_with_FileMissing()
    {
        using var game = new TempDir();
        var launcher = new GameLauncherService(NullLogger<GameLauncherService>.Instance);
        var options = new GameLaunchOptions { NickName = "Player_1", ServerIp = "127.0.0.1", ServerPort = 7777, GamePath = game.Path };

        // Both files are missing here, and the message names gta_sa.exe.
        var noGame = await launcher.LaunchGameAsync(options);
        game.Write("gta_sa.exe", "exe");
        // With the executable now present, the remaining missing file is samp.dll.
        var noClient = await launcher.LaunchGameAsync(options);

        Assert.Equal(LaunchFailureReason.FileMissing, noGame.Reason);
        Assert.Contains("gta_sa.exe", noGame.ErrorMessage);
        Assert.Equal(LaunchFailureReason.FileMissing, noClient.Reason);
        Assert.Contains("samp.dll", noClient.ErrorMessage);
        Assert.False(noClient.Success);
    }
}
