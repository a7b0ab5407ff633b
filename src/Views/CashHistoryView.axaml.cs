/*
 * Avalonia view that takes its view model from the service provider and passes button clicks on to
 * ButtonCommand.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Services;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class CashHistoryView : UserControl
{
    public CashHistoryView(IServiceProvider provider)
    {
        // GetRequiredService throws if CashHistoryViewModel isn't registered, so the view can't be
        // built without it.
        DataContext = provider.GetRequiredService<CashHistoryViewModel>();
        InitializeComponent();
    }

    private void OnCommandClick(object? sender, RoutedEventArgs e)
    {
        ButtonCommand.Invoke(sender);
    }
}
