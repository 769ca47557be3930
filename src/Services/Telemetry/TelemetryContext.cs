using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Serilog.Events;
using Serilog.Sinks.Http;

namespace RenbeNia.Services.Telemetry;

/// <summary>
/// Volatile-контекст телеметрії, що заповнюється один раз на запуск.
/// Serilog enrich беруть значення з цих статичних полів у момент
/// логування.
/// </summary>
public static class TelemetryContext
{
    /// <summary>
    /// Volatile so enrichers on logging threads see values written once at startup without locking.
    /// </summary>
    public static volatile string? InstallId;
    public static volatile string? LauncherVersion;
    public static volatile string? Build;
    public static volatile string? SessionId;

    /// <summary>
    /// Найраніше заповнення контексту: версія зі збірки та install_id
    /// з реєстру, збережений попереднім запуском.
    /// </summary>
    public static void InitEarly()
    {
        // Each step is guarded on its own, so a version failure does not stop the InstallId read.
        try
        {
            // Only fills empty fields, so repeated calls never overwrite values set earlier.
            if (string.IsNullOrEmpty(LauncherVersion))
            {
                var v = Assembly.GetEntryAssembly()?.GetName().Version;
                if (v is not null) LauncherVersion = v.ToString(3);
            }
        }
        catch { /* best-effort */ }

        try
        {
            if (string.IsNullOrEmpty(InstallId))
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\BrataVia");
                // A missing key, a non-string value or an empty value leaves InstallId unset.
                if (key?.GetValue("InstallId") is string id && !string.IsNullOrEmpty(id))
                    InstallId = id;
            }
        }
        catch { /* best-effort */ }
    }
}

/// <summary>
/// Batch-formatter для backend `/log`: збирає непусті події у масив `batch`.
/// </summary>
public sealed class TelemetryLogBatchFormatter : IBatchFormatter
{
    /// <summary>
    /// Events are assumed to be already serialized JSON objects; they are joined as-is into the
    /// batch array.
    /// </summary>
    public void Format(IEnumerable<string> logEvents, TextWriter output)
    {
        output.Write("{\"batch\":[");
        var first = true;
        foreach (var evt in logEvents)
        {
            // Blank events are dropped; the first flag keeps commas only between written items, so
            // an all-blank input yields an empty batch.
            if (string.IsNullOrWhiteSpace(evt)) continue;
            if (!first) output.Write(",");
            output.Write(evt.Trim());
            first = false;
        }
        output.Write("]}");
    }
}
