using Avalonia.Controls;
using Avalonia.Input;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        InitializeComponent();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Trigger submit when user presses Enter anywhere on the login page
        if (e.Key == Key.Enter)
        {
            // Without a LoginViewModel DataContext, Enter does nothing.
            if (DataContext is LoginViewModel vm)
            {
                vm.Submit();
            }
        }
        // Runs after Submit and leaves Handled unset, so base key handling still sees Enter.
        base.OnKeyDown(e);
    }
}
