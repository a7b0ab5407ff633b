/*
 * Avalonia login page that starts employee sign-in on its LoginViewModel when Enter is pressed.
 */
using Avalonia.Input;
using Avalonia.Controls;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class EmployeeLoginView : ContentPage
{
    public EmployeeLoginView()
    {
        InitializeComponent();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is ignored unless the DataContext is a LoginViewModel.
            if (DataContext is LoginViewModel viewModel)
            {
                viewModel.HandleEmployeeSignIn();
            }
        }
        // The base handler runs for every key, including Enter after sign-in.
        base.OnKeyDown(e);
    }
}
