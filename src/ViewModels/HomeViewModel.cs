/*
 * Observable view model with no state or commands; its constructor does nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SyreLia.Services;

namespace SyreLia.ViewModels;

public partial class HomeViewModel : ObservableObject
{
    public HomeViewModel() {}
}
