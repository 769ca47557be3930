/*
 * Writes one log line through the app's Serilog setup, then reads the log file back to check that
 * the account folder in a Windows user path is replaced with ***.
 */
using RenbeNia.Services.Logging;
using Xunit;

namespace RenbeNia.Tests;

public class LoggingTests
{
    [Fact]
    public void Account_name_in_a_users_path_is_masked_in_the_log_file()
    {
        // A fresh GUID marks this run's line, since earlier runs leave lines in the same log
        // folder.
        var folder = Guid.NewGuid().ToString("N");
        LoggingBootstrap.Init();
        Serilog.Log.Information("Game path is {Path}", @"C:\Users\olena.k\Documents\" + folder);
        // CloseAndFlush makes the file sink write out before the file is read.
        Serilog.Log.CloseAndFlush();

        var logDir = Path.Combine(AppContext.BaseDirectory, "logs");
        var line = Assert.Single(Directory.GetFiles(logDir, "launcher-*.log").SelectMany(f =>
        {
            // ReadWrite sharing lets the read succeed even if the logger still holds the file
            // open.
            using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Split('\n');
        }), l => l.Contains(folder));

        Assert.Contains(@"C:\Users\***\Documents\" + folder, line);
        Assert.DoesNotContain("olena.k", line);
    }
}
