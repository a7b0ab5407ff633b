using Avalonia.Controls;
using Avalonia.Interactivity;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class EmployeeLoginWindow : Window
{
    private readonly POSViewModel _vm;

    // Takes the POS window's own view model, so the identified employee lands on that instance
    // (POSViewModel is transient: resolving one here would log in a copy nobody reads).
    public EmployeeLoginWindow(POSViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        // Focus is deferred to Opened, when the box is shown.
        Opened += (_, _) => UsernameBox.Focus();
    }

    private async void OnLoginClick(object? sender, RoutedEventArgs e)
    {
        // Clear the previous error first so a stale message doesn't linger during the check.
        ErrorText.Text = string.Empty;
        // An empty TextBox can report null Text, so empty strings are passed instead.
        var (success, error) = await _vm.LoginEmployeeAsync(UsernameBox.Text ?? string.Empty, PasswordBox.Text ?? string.Empty);
        if (!success)
        {
            ErrorText.Text = error;
            return;
        }

        Close();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();
}
