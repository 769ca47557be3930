namespace RenbeNia.Services.Abstractions;

/// <summary>
/// Статус игрового сервера.
/// </summary>
public record ServerStatus
{
    /// <summary>
    /// Сервер работает.
    /// </summary>
    public bool IsOnline { get; init; }

    /// <summary>
    /// Имя сервера.
    /// </summary>
    public string HostName { get; init; } = string.Empty;

    /// <summary>
    /// Текущее колличество игроков.
    /// </summary>
    public int Players { get; init; }

    /// <summary>
    /// Максимальное колличество игроков.
    /// </summary>
    public int MaxPlayers { get; init; }

    /// <summary>
    /// Ping сервера (мс).
    /// </summary>
    public int Ping { get; init; }

    /// <summary>
    /// Требуется ли пароль для входа на сервер.
    /// </summary>
    public bool HasPassword { get; init; }
}
