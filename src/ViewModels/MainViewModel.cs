/*
 * Holds the main window's title as a bindable property that notifies on change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenbeNia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private string _applicationTitle = "RenbeNia";
}
