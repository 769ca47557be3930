/*
 * Immutable launch settings; nickname, server address and port must be set when the object is
 * created.
 */
namespace RenbeNia.Services.Abstractions
{
    public record GameLaunchOptions
    {
        public required string NickName { get; init; }
        public required string ServerIp { get; init; }
        public required int ServerPort { get; init; }
        /// <summary>
        /// Optional, so it stays null unless set.
        /// </summary>
        public string? Password { get; init; }
        public string? GamePath { get; init; }
    }
}
