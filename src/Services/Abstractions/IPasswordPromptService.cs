/*
 * A synchronous prompt that returns either a string or null.
 */
namespace RenbeNia.Services.Abstractions;

public interface IPasswordPromptService
{
    string? Prompt();
}
