/*
 * Shows an in-place unit picker and returns the operator's choice as an awaitable result.
 * ShowAsync fills and preselects the list, makes the control visible and returns a pending task.
 * Confirm paths (button, double-tap, Enter) and cancel paths (button, Escape) all end in Close,
 * which hides the control and completes that task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SyreLia.Models;

namespace SyreLia.Views;

public partial class SelectUnitDialog : UserControl
{
    private TaskCompletionSource<long?>? _tcs;

    public SelectUnitDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens the dialog with the given units and optional preselected unit.
    /// Resolves with the chosen unit id, or null when the operator cancels.
    /// </summary>
    public Task<long?> ShowAsync(IReadOnlyList<Unit> units, long? preselectedId)
    {
        // An unfinished earlier request resolves as cancelled before being replaced, so its
        // awaiter never hangs.
        _tcs?.TrySetResult(null);
        _tcs = new TaskCompletionSource<long?>();

        UnitList.ItemsSource = units;
        // A null or unmatched preselectedId leaves nothing selected, which keeps Confirm disabled.
        UnitList.SelectedItem = units.FirstOrDefault(u => u.Id == preselectedId);
        ConfirmButton.IsEnabled = UnitList.SelectedItem != null;

        IsVisible = true;
        // Focus is posted at Loaded priority so it runs after the visibility change is processed.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => UnitList.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
        return _tcs.Task;
    }

    private void Close(long? result)
    {
        IsVisible = false;
        // TrySetResult ignores an already completed task, so a repeated Close only hides the
        // control.
        _tcs?.TrySetResult(result);
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ConfirmButton.IsEnabled = UnitList.SelectedItem != null;
    }

    private void OnUnitDoubleTapped(object? sender, TappedEventArgs e)
    {
        Confirm();
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        Confirm();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void Confirm()
    {
        // With nothing selected, Confirm does nothing and the dialog stays open.
        if (UnitList.SelectedItem is Unit unit)
        {
            Close(unit.Id);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys arriving while hidden are left unhandled for other controls.
        if (!IsVisible)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            Confirm();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close(null);
            e.Handled = true;
        }
    }
}
