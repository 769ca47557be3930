using Wpf.Ui.Abstractions;

namespace RenbeNia.Services
{
    /// <summary>
    /// Визначить сторінку за її типом. Використовується Wpf.Ui/WPF Framework для авторозрішення.
    /// </summary>
    public class PageProviderService : INavigationViewPageProvider
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// The provider is stored so pages resolve at navigation time, not at construction.
        /// </summary>
        public PageProviderService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Отримує сторінку через DI.
        /// </summary>
        public object GetPage(Type pageType)
        {
            // Returns null when the page type is not registered; the null-forgiving operator only
            // silences the compiler.
            return _serviceProvider.GetService(pageType)!;
        }
    }
}
