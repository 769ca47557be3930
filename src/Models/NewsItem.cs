/*
 * Holds one news entry for display: id, title, Markdown body, optional image address and update
 * time.
 */
using System;

namespace RenbeNia.Models
{
    public sealed class NewsItem
    {
        public int Id { get; init; }
        public string Title { get; init; } = string.Empty;
        public string DetailMarkdown { get; init; } = string.Empty;
        public string? ImageUrl { get; init; }
        public DateTime UpdatedAt { get; init; }
    }
}
