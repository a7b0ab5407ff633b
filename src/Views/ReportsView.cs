/*
 * Gives the reports view infinite scrolling for its employee and unit drop-downs, using the view
 * model resolved in the constructor as the data source. Each drop-down's opening finds the popup's
 * scroll viewer and subscribes to its scroll events, and closing unsubscribes and forgets it.
 * While a list is scrolled near its end, the view asks the view model for the next page of
 * employees or units.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using System;
using System.Linq;
using Avalonia.Controls.Metadata;
using Avalonia.Media;
using ScottPlot.MultiplotLayouts;
using ScottPlot.Avalonia;
using ScottPlot;
using ScottPlot.Plottables;
using Avalonia.VisualTree;

namespace SyreLia.Views;

public partial class ReportsView : UserControl
{
    public ReportsView(IServiceProvider provider)
    {
        InitializeComponent();
        // The scroll handlers read this view model back through DataContext, so they load nothing
        // if DataContext is later set to another type.
        DataContext = provider.GetRequiredService<ReportsViewModel>();
        EmployeeComboBox.DropDownOpened += EmployeeComboBox_DropDownOpened;
        EmployeeComboBox.DropDownClosed += EmployeeComboBox_DropDownClosed;
        UnitComboBox.DropDownOpened += UnitComboBox_DropDownOpened;
        UnitComboBox.DropDownClosed += UnitComboBox_DropDownClosed;
    }
    /// <summary>
    /// Non-null only while a drop-down is open and its scroll handler is attached; the close
    /// handlers reset it to null.
    /// </summary>
    private ScrollViewer? _employeeScrollViewer;
    private ScrollViewer? _unitScrollViewer;

    private void EmployeeComboBox_DropDownOpened(object? sender, EventArgs e)
    {
        AttachEmployeeScrollViewer();
    }

    private void EmployeeComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        if (_employeeScrollViewer != null)
        {
            // Detaching and clearing on close lets the next open look the viewer up again and
            // subscribe once, not stack handlers.
            _employeeScrollViewer.ScrollChanged -= EmployeeScrollChanged;
            _employeeScrollViewer = null;
        }
    }

    private void UnitComboBox_DropDownOpened(object? sender, EventArgs e)
    {
        AttachUnitScrollViewer();
    }

    private void UnitComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        if (_unitScrollViewer != null)
        {
            _unitScrollViewer.ScrollChanged -= UnitScrollChanged;
            _unitScrollViewer = null;
        }
    }

    private void AttachEmployeeScrollViewer()
    {
        // Guards against subscribing the same handler twice if open fires while still attached.
        if (_employeeScrollViewer != null)
            return;

        // The drop-down's scroll viewer only exists once the popup is shown, so it is looked up on
        // open rather than in the constructor. It lives in the popup's own visual tree, not under
        // the combo box, so it is reached upwards from the items presenter.
        _employeeScrollViewer = EmployeeComboBox.Presenter?
            .GetVisualAncestors()
            .OfType<ScrollViewer>()
            .FirstOrDefault();

        // If no scroll viewer is found, paging simply stays off until the next open.
        if (_employeeScrollViewer != null)
        {
            _employeeScrollViewer.ScrollChanged += EmployeeScrollChanged;
        }
    }

    private void AttachUnitScrollViewer()
    {
        if (_unitScrollViewer != null)
            return;

        _unitScrollViewer = UnitComboBox.Presenter?
            .GetVisualAncestors()
            .OfType<ScrollViewer>()
            .FirstOrDefault();

        if (_unitScrollViewer != null)
        {
            _unitScrollViewer.ScrollChanged += UnitScrollChanged;
        }
    }

    private async void EmployeeScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroll)
            return;

        // Distance left to the bottom: with Extent 1000, Viewport 300 and Offset 620 it is 80,
        // under 100, so a page loads; at Offset 500 it is 200 and nothing loads.
        if (scroll.Extent.Height - scroll.Viewport.Height - scroll.Offset.Y < 100)
        {
            if (DataContext is ReportsViewModel vm)
            {
                await vm.LoadEmployeesPageAsync();
            }
        }
    }

    private async void UnitScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroll)
            return;

        // Same 100-pixel rule as the employee list, applied to units.
        if (scroll.Extent.Height - scroll.Viewport.Height - scroll.Offset.Y < 100)
        {
            if (DataContext is ReportsViewModel vm)
            {
                await vm.LoadUnitsPageAsync();
            }
        }
    }

    private void OnCommandClick(object? sender, RoutedEventArgs e)
    {
        ButtonCommand.Invoke(sender);
    }
}
