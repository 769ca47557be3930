/*
 * Why a game launch failed, covering access, missing files, elevation and anti-cheat cases.
 */
namespace RenbeNia.Services.Abstractions;

public enum LaunchFailureReason
{
    None,
    AccessDenied,
    FileMissing,
    ElevationRequired,
    Other,
    EasyAntiCheatTampered,
    SuspectedAntiCheatBlock
}
