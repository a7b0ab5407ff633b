/*
 * Code-behind whose constructor only builds the dashboard's XAML-declared controls.
 */
using Avalonia.Controls;

namespace SyreLia.Views;

public partial class DashboardPage : ContentPage
{
    public DashboardPage()
    {
        InitializeComponent();
    }
}
