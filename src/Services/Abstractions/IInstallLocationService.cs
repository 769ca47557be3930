/*
 * Asks for an install folder asynchronously; the result may be null instead of a path.
 */
using System.Threading.Tasks;

namespace RenbeNia.Services.Abstractions;

public interface IInstallLocationService
{
    Task<string?> SelectAsync();
}
