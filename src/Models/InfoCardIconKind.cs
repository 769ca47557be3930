namespace RenbeNia.Models;

/// <summary>
/// Selects whether an info card shows a text badge, an icon by name or an image from a URL.
/// </summary>
public enum InfoCardIconKind
{
    Text,
    Icon,
    ImageUrl
}
