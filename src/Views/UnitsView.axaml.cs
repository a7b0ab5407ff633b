/*
 * Shows a units screen whose view model comes from the service provider, asks it to load more when
 * scrolled to the bottom, and passes button clicks to ButtonCommand.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Services;
using SyreLia.ViewModels;
using System;

namespace SyreLia.Views;

public partial class UnitsView : UserControl
{
    private readonly UnitsViewModel _vm;
    public UnitsView(IServiceProvider provider)
    {
        InitializeComponent();
        var vm = provider.GetRequiredService<UnitsViewModel>();
        DataContext = vm;
        _vm = vm;
    }
    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
            return;

        // Extent 1000, viewport 400 and offset 600 give 0 pixels left below the view.
        var remaining = scrollViewer.Extent.Height - scrollViewer.Bounds.Height - scrollViewer.Offset.Y;
        // A one-pixel margin also counts fractional offsets at the bottom.
        if (remaining <= 1)
            _vm.LoadAsync(); 
    }
    private void OnCommandClick(object? sender, RoutedEventArgs e) => ButtonCommand.Invoke(sender);
}
