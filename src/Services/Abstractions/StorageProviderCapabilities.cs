namespace RenbeNia.Services.Abstractions;

/// <summary>
/// Расширенные возможности провайдера хранилища.
/// </summary>
/// <remarks>
/// Флаги указывают, какие функции поддерживает конкретный провайдер (GitHub Releases, S3, custom CDN и т.д.).
/// </remarks>
public record StorageProviderCapabilities
{
    /// <summary>
    /// Поддерживает ли провайдер скачивание по частям (HTTP Range requests).
    /// </summary>
    public bool SupportsRangeRequests { get; init; } = true;

    /// <summary>
    /// Поддерживает ли провайдер ETag для инкрементных обновлений.
    /// </summary>
    public bool SupportsETag { get; init; } = true;

    /// <summary>
    /// Нужны ли подписанные URL (например, S3 pre-signed URLs).
    /// </summary>
    public bool RequiresSignedUrls { get; init; }

    /// <summary>
    /// Срок действия подписанного URL (если RequiresSignedUrls == true).
    /// </summary>
    public TimeSpan SignedUrlExpiration { get; init; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Максимальное количество одновременных соединений (например, GitHub rate limits).
    /// </summary>
    public int MaxConcurrentConnections { get; init; } = 8;
}
