/*
 * Game states: ready, not installed, loading, warning, error, cancelled and launched.
 */
namespace RenbeNia.Models;

public enum GameStatusKind
{
    Ready,
    NotInstalled,
    Loading,
    Warning,
    Error,
    Cancelled,
    Launched
}
