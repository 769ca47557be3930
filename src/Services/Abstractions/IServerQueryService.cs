/*
 * Queries server status once on request, or polls between StartPolling and StopPolling and reports
 * through the StatusChanged event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeNia.Services.Abstractions;

public interface IServerQueryService
{
    Task<ServerStatus> GetServerStatusAsync(CancellationToken ct = default);
    event Action<ServerStatus>? StatusChanged;
    void StartPolling();
    void StopPolling();
}
