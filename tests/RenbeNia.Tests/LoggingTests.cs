using RenbeNia.Services.Logging;
using Xunit;

namespace RenbeNia.Tests;

public class LoggingTests
{
    [Fact]
    public void Account_name_in_a_users_path_is_masked_in_the_log_file()
    {
        LoggingBootstrap.Init();
        Serilog.Log.Information("Game path is {Path}", @"C:\Users\olena.k\Documents\BrataVia");
        Serilog.Log.CloseAndFlush();

        var logDir = Path.Combine(AppContext.BaseDirectory, "logs");
        var text = string.Concat(Directory.GetFiles(logDir, "launcher-*.log").Select(f =>
        {
            using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }));

        Assert.Contains(@"C:\Users\***\Documents\BrataVia", text);
        Assert.DoesNotContain("olena.k", text);
    }
}
