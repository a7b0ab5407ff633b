/*
 * Shows editable fields inside the window and lets a caller await the user's choice: ShowAsync
 * loads Fields, makes the control visible and returns a task that Save completes with true and
 * Cancel with false.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class EditProductDialog : UserControl
{
    private TaskCompletionSource<bool>? _tcs;

    public ObservableCollection<EditableField> Fields { get; } = new();

    public EditProductDialog()
    {
        InitializeComponent();
        // Bindings resolve against the control itself, so the markup can bind to Fields.
        DataContext = this;
    }

    public Task<bool> ShowAsync(IEnumerable<EditableField> fields)
    {
        Fields.Clear();
        foreach (var f in fields) Fields.Add(f);
        _tcs = new TaskCompletionSource<bool>();
        IsVisible = true;
        return _tcs.Task;
    }

    private void Save(object? sender, RoutedEventArgs e) => Close(true);
    private void Cancel(object? sender, RoutedEventArgs e) => Close(false);

    private void Close(bool result)
    {
        IsVisible = false;
        // TrySetResult keeps a repeated click from throwing once the task has completed.
        _tcs?.TrySetResult(result);
    }
}
