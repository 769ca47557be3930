/*
 * Fetches info cards asynchronously and exposes a LastResult list that can be read without a new
 * fetch.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenbeNia.Models;

namespace RenbeNia.Services.Abstractions;

public interface IInfoBlockService
{
    Task<IReadOnlyList<InfoCard>> FetchAsync(CancellationToken ct);
    IReadOnlyList<InfoCard> LastResult { get; }
}
