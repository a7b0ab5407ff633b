/*
 * Code-behind for an employee list that takes the main window and view model from the service
 * provider and binds the view model as DataContext. Scrolling keeps a header scroller aligned
 * horizontally and asks the view model for more rows near the bottom. Deleting first asks for
 * confirmation through the main window's overlay.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Services;
using SyreLia.ViewModels;
using System;

namespace SyreLia.Views;

public partial class EmployeesView : UserControl
{
    private readonly MainWindow _mainWindow;
    private readonly EmployeesViewModel _vm;
    public EmployeesView(IServiceProvider provider)
    {
        _mainWindow = provider.GetRequiredService<MainWindow>();
        var vm = provider.GetRequiredService<EmployeesViewModel>();
        _vm = vm;
        DataContext = vm;

        InitializeComponent();
    }
    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer viewer)
            return;

        if (HeaderScrollViewer != null)
        {
            // Only X is copied from the scrolled viewer; the header keeps its own vertical offset.
            HeaderScrollViewer.Offset =
                new Avalonia.Vector(viewer.Offset.X, HeaderScrollViewer.Offset.Y);
        }

        // Skips the bottom check while a load is running, so one scroll burst cannot start
        // overlapping loads.
        if (_vm.Loading)
            return;

        var scrollY = viewer.Offset.Y;
        var viewportHeight = viewer.Bounds.Height;
        var totalHeight = viewer.Extent.Height;

        // Allows 1 pixel of tolerance: extent 1000, viewport 400 and offset 599 gives 600 <= 600,
        // so a load starts.
        if (totalHeight - viewportHeight <= scrollY + 1)
        {
            _vm.LoadAsync();
        }
    }
    private async void DeleteEmployee(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem ||
            menuItem.DataContext is not Models.Employee employee)
            return;

        var confirmed = await _mainWindow.ConfirmDialogOverlay.ShowAsync("A jeni të sigurt?", "A jeni të sigurt për fshirjen e punonjësit?");
        if (!confirmed) return;

        if (_vm.DeleteEmployeeCommand.CanExecute(employee))
            _vm.DeleteEmployeeCommand.Execute(employee);
    }
    private void OnCommandClick(object? sender, RoutedEventArgs e)
    {
        ButtonCommand.Invoke(sender!);
    }
}
