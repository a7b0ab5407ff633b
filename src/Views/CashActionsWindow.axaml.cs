/*
 * Avalonia window code-behind that binds a cash register view model, loads its data once shown,
 * then focuses the amount field.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace SyreLia.Views;

public partial class CashActionsWindow : Window
{
    public CashActionsWindow()
    {
        InitializeComponent();
    }

    public CashActionsWindow(ViewModels.CashRegisterViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Loading runs on Opened, after the window appears; AmountBox gets focus only after
        // LoadAsync completes.
        Opened += async (_, _) =>
        {
            await vm.LoadAsync();
            AmountBox.Focus();
        };
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
