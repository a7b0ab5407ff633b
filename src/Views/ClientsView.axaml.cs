/*
 * Resolves its view model and the main window from the service provider, then handles scroll and
 * menu events. Scrolling the body keeps the header's horizontal offset aligned and, at the bottom,
 * asks the view model to load more. Deleting a client awaits a confirmation overlay on the main
 * window before running the view model's delete command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Services;
using SyreLia.ViewModels;
using System;

namespace SyreLia.Views;

public partial class ClientsView : UserControl
{
    private readonly ClientsViewModel _vm;
    private readonly MainWindow _mainWindow;

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Sync horizontal scrolling between header and body
        if (sender is ScrollViewer scrollViewer)
        {
            if (HeaderScrollViewer != null)
            {
                HeaderScrollViewer.Offset = new Avalonia.Vector(
                    scrollViewer.Offset.X,
                    HeaderScrollViewer.Offset.Y);
            }

            var verticalOffset = scrollViewer.Offset.Y;
            var viewportHeight = scrollViewer.Bounds.Height;
            var extentHeight = scrollViewer.Extent.Height;

            // If we are within 1px (forgiving sub-pixel rounding) of the bottom, trigger fetch!
            if (extentHeight - viewportHeight <= verticalOffset + 1)
            {
                // The task is not awaited, so each scroll event at the bottom calls LoadAsync
                // again.
                _ = _vm.LoadAsync();
            }
        }
    }

    private async void DeleteClient(object? sender, RoutedEventArgs e)
    {
        // Returns silently unless a menu item bound to a row raised the event and the view model
        // is still the DataContext.
        if (sender is not MenuItem menu || menu.DataContext is not ClientRowDisplay client
            || DataContext is not ClientsViewModel vm)
            return;

        bool confirmed = await _mainWindow.ConfirmDialogOverlay.ShowAsync(
            "A jeni te sigurt?",
            $"A jeni te sigurt per fshirjen e klientit?");

        if (!confirmed)
            return;

        // The row is passed to CanExecute so the command can still refuse it after confirmation.
        if (vm.DeleteClientCommand.CanExecute(client))
            vm.DeleteClientCommand.Execute(client);
    }

    public ClientsView(IServiceProvider provider)
    {
        InitializeComponent();
        var vm = provider.GetRequiredService<ClientsViewModel>();
        DataContext = vm;
        _vm = vm;
        _mainWindow = provider.GetRequiredService<MainWindow>();
    }


    private void OnCommandClick(object? sender, RoutedEventArgs e)
        => ButtonCommand.Invoke(sender);
}
