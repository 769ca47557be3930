/*
 * Outcomes of a file integrity check, from valid to needing repair.
 */
namespace RenbeNia.Services.Abstractions;

public enum IntegrityStatus
{
    Valid,
    Missing,
    SizeMismatch,
    HashMismatch,
    NeedsRepair
}
