namespace RenbeNia.Models
{
    /// <summary>
    /// Data for one home-screen card; empty strings, never null, for text fields.
    /// </summary>
    public sealed class InfoCard
    {
        public string IconValue { get; init; } = string.Empty;
        public InfoCardIconKind IconKind { get; init; }
        public string Title { get; init; } = string.Empty;
        public string Subtitle { get; init; } = string.Empty;

        /// <summary>
        /// When true, the card is rendered with the read-only "online" style.
        /// Used by the online card.
        /// </summary>
        public bool IsReadOnlyOnline { get; init; }

        /// <summary>
        /// Players text is passed in already formatted; the card does no counting itself.
        /// </summary>
        public static InfoCard CreateOnlineCard(string playersDisplay) => new InfoCard
        {
            IconKind = InfoCardIconKind.Icon,
            IconValue = "star",
            Title = playersDisplay,
            Subtitle = "Загальний онлайн",
            IsReadOnlyOnline = true
        };
    }
}
