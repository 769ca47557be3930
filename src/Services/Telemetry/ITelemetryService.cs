/*
 * Tracks named events under install and session ids, with session start and end and an async
 * flush.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RenbeNia.Services.Telemetry;

public interface ITelemetryService
{
    string InstallId { get; }
    string SessionId { get; }
    void Track(string @event, object? properties = null);
    void StartSession();
    void EndSession();
    Task FlushAsync(CancellationToken ct = default);
}
