/*
 * The operation a security block applies to: launch, download or elevation.
 */
namespace RenbeNia.Views.Windows;

public enum SecurityBlockOperation
{
    Launch,
    Download,
    Elevation
}
