/*
 * Code-behind for a products list that resolves its view model and the main window from the
 * service container. It keeps a header scroll viewer aligned horizontally with the body, requests
 * the next batch when the body reaches the bottom, and confirms through the main window's overlay
 * before deleting a context-menu row.
 */
using System;
using SyreLia.Services;
using SyreLia.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;

namespace SyreLia.Views;

public partial class ProductsView : UserControl
{
    private readonly ProductsViewModel _vm;
    private readonly MainWindow _mainWindow;

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer sv)
            return;

        // 🔁 Sync horizontal scroll (header)
        if (HeaderScrollViewer is not null)
        {
            // Only X is copied, so the header keeps its own vertical offset.
            HeaderScrollViewer.Offset = new Avalonia.Vector(
                sv.Offset.X,
                HeaderScrollViewer.Offset.Y);
        }

        // 📦 Infinite scroll trigger
        var viewportHeight = sv.Bounds.Height;
        var extentHeight = sv.Extent.Height;
        var currentOffset = sv.Offset.Y;

        // One-pixel tolerance: extent 1000, viewport 400 and offset 599 gives 600 <= 600, which
        // triggers a load.
        if (extentHeight - viewportHeight <= currentOffset + 1)
        {
            // load next batch
            _vm.LoadAsync();
        }
    }
    private async void DeleteProduct(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
            return;

        // The menu item inherits the row it was opened on as its DataContext.
        if (menuItem.DataContext is not ProductRowDisplay product)
            return;

        if (DataContext is not ProductsViewModel vm)
            return;
        if (!await _mainWindow.ConfirmDialogOverlay.ShowAsync("A jeni te sigurt?", "A jeni te sigurt per fshirjen e produktit?"))
            return;
        
        // The command is skipped if it refuses this row.
        if (vm.DeleteProductCommand.CanExecute(product))
            vm.DeleteProductCommand.Execute(product);
    }
    
    public ProductsView(IServiceProvider provider)
    {
        InitializeComponent();

        var vm = provider.GetRequiredService<ProductsViewModel>();
        DataContext = vm;
        _vm = vm;
        _mainWindow = provider.GetRequiredService<MainWindow>();
    }
    
    private void OnCommandClick(object? sender, RoutedEventArgs e)
    {
        ButtonCommand.Invoke(sender);
    }
}
