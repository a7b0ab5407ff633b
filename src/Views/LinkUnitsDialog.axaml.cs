/*
 * Dialog window that, on Continue, closes returning the column map its view model builds, and on
 * Cancel closes returning null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class LinkUnitsDialog : Window
{
    public LinkUnitsDialog()
    {
        InitializeComponent();
    }

    public LinkUnitsDialog(LinkUnitsViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void OnContinue(object? sender, RoutedEventArgs e)
    {
        // Continue leaves the dialog open unless a LinkUnitsViewModel is bound and reports
        // CanContinue.
        if (DataContext is LinkUnitsViewModel vm && vm.CanContinue)
        {
            Close(vm.BuildColumnMap());
        }
    }
}
