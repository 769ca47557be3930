/*
 * Checks whether the game server answers SA-MP queries and reports the result as a ServerStatus. A
 * single check runs on the thread pool and replaces the last stored status. StartPolling repeats
 * that check in a loop and raises StatusChanged after each result, waiting longer between checks
 * while the server is down. StopPolling cancels the loop, and after that StartPolling can begin a
 * new one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenbeNia.Helpers;

namespace RenbeNia.Services.Abstractions;

/// <summary>
/// Per-server SA-MP query wrapper, hard-coded to the project's host:port.
/// The implementation delegates to <see cref="SampQueryClient"/>.
/// </summary>
public class SampQueryService : IServerQueryService, IDisposable
{
    public event Action<ServerStatus>? StatusChanged;

    private readonly ILogger<SampQueryService> _logger;
    /// <summary>
    /// Placeholder status with a loading host name, kept until the first query replaces it.
    /// </summary>
    private ServerStatus _lastStatus = new() { IsOnline = false, HostName = "Завантаження..." };
    private CancellationTokenSource? _pollingCts;

    // Log only on online↔offline flips so the 8s poll doesn't spam the log.
    private bool? _lastOnline;

    public SampQueryService(ILogger<SampQueryService> logger)
    {
        _logger = logger;
    }

    public Task<ServerStatus> GetServerStatusAsync(CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            // Queries the fixed host on AppConfig.ServerPort with a 3000 ms timeout. A null result
            // counts as offline.
            var r = SampQueryClient.Query("samp.game-server.example", AppConfig.ServerPort, 3000);
            if (r != null)
            {
                _lastStatus = new ServerStatus
                {
                    IsOnline = true,
                    HostName = r.HostName,
                    Players = r.Players,
                    MaxPlayers = r.MaxPlayers,
                    Ping = r.PingMs,
                    HasPassword = r.HasPassword
                };
                LogTransition(true);
            }
            else
            {
                // When offline, the host name field holds a user-facing maintenance message and
                // all numbers are zeroed.
                _lastStatus = new ServerStatus
                {
                    IsOnline = false,
                    HostName = "Виконуються технічні роботи. Сервер буде доступний найближчим часом.",
                    Players = 0,
                    MaxPlayers = 0,
                    Ping = 0,
                    HasPassword = false
                };
                LogTransition(false);
            }
            return _lastStatus;
        }, ct);
    }

    private void LogTransition(bool online)
    {
        // The first call always logs, because the field starts as null. After that, only a change
        // between online and offline is logged.
        if (_lastOnline == online) return;
        _lastOnline = online;
        // Any logging error is swallowed so that it cannot fail the status check.
        try
        {
            if (online)
                _logger.LogInformation("Server status: reachable ({Players}/{MaxPlayers}, {Ping}ms)",
                    _lastStatus.Players, _lastStatus.MaxPlayers, _lastStatus.Ping);
            else
                _logger.LogInformation("Server status: unreachable (offline / UDP blocked) — suppressing until recovery");
        }
        catch { }
    }

    public void StartPolling()
    {
        // Returns at once if polling already runs, so repeated calls never start a second loop.
        if (_pollingCts != null) return;
        _pollingCts = new CancellationTokenSource();

        var ct = _pollingCts.Token;
        _ = Task.Run(async () =>
        {
            _logger.LogInformation("Started server status polling");
            // The delay starts at the normal interval. With an interval of 8000 ms, offline
            // results give waits of 16000, 32000 and so on, capped at ServerPollBackoffMaxMs.
            int delay = AppConfig.ServerPollIntervalMs;
            while (!ct.IsCancellationRequested)
            {
                var status = await GetServerStatusAsync(ct);
                StatusChanged?.Invoke(status);

                // Back off while offline so a dead server doesn't chew UDP/CPU;
                // snap back to the fast cadence as soon as it answers again.
                delay = status.IsOnline ? AppConfig.ServerPollIntervalMs : Math.Min(delay * 2, AppConfig.ServerPollBackoffMaxMs);
                try
                {
                    // Cancelling during this wait ends the loop at once instead of waiting out the
                    // full delay.
                    await Task.Delay(delay, ct);
                }
                catch (TaskCanceledException) { break; }
            }
            _logger.LogInformation("Stopped server status polling");
        }, ct);
    }

    public void StopPolling()
    {
        // Clearing the field lets a later StartPolling call pass its guard and start a new loop.
        _pollingCts?.Cancel();
        _pollingCts?.Dispose();
        _pollingCts = null;
    }

    public void Dispose()
    {
        // Disposal only stops polling; no other resource is held.
        StopPolling();
    }
}
