/*
 * Fetches news items asynchronously and exposes a LastResult list that can be read without a new
 * fetch.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenbeNia.Models;

namespace RenbeNia.Services.Abstractions;

public interface INewsService
{
    Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken ct);
    IReadOnlyList<NewsItem> LastResult { get; }
}
