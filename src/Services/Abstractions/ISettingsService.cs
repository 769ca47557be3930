/*
 * Holds launcher settings in memory, with async load and save, a reset and a SettingsChanged
 * event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RenbeNia.Models;

namespace RenbeNia.Services.Abstractions;

public interface ISettingsService
{
    LauncherSettings Settings { get; }
    Task LoadAsync(CancellationToken ct = default);
    Task SaveAsync(CancellationToken ct = default);
    void Reset();
    event Action? SettingsChanged;
}
