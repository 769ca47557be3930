/*
 * Lists the client builds and switches the installed build by slug, with optional progress reports
 * and cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeNia.Services.Abstractions;

public interface IBuildSwitcherService
{
    IReadOnlyList<BuildInfo> GetAvailableBuilds();
    Task SwitchToBuildAsync(string buildSlug, IProgress<SwitchProgress>? progress = null, CancellationToken ct = default);
}
