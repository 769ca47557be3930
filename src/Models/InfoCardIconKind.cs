namespace RenbeNia.Models;

/// <summary>
/// Selects whether an info card shows a text badge or an icon.
/// </summary>
public enum InfoCardIconKind
{
    Text,
    Icon
}
