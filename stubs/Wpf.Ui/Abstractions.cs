// Stand-in for the WPF-UI package's page-provider abstraction, which this registry does not serve.
namespace Wpf.Ui.Abstractions;

/// <summary>Resolves a page instance from its type.</summary>
public interface INavigationViewPageProvider
{
    object? GetPage(Type pageType);
}
