/*
 * Sign-up page whose Enter key calls the bound SignUpViewModel's sign-up handler, if one is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class SignUpPage : ContentPage
{
    public SignUpPage()
    {
        InitializeComponent();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is SignUpViewModel vm)
            {
                vm.HandleSignUp();
            }
        }
        // Runs after the check, so Enter still reaches base key handling.
        base.OnKeyDown(e);
    }
}
