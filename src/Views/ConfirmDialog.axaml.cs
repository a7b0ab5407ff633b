/*
 * Hidden confirmation overlay: ShowAsync fills in the text, shows it and returns a task, and the
 * cancel or confirm button hides it and completes that task with false or true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;

namespace SyreLia.Views;

public partial class ConfirmDialog : UserControl
{
    private TaskCompletionSource<bool>? _tcs;

    public ConfirmDialog()
    {
        InitializeComponent();
        IsVisible = false;
    }

    public Task<bool> ShowAsync(string title, string message)
    {
        TitleText.Text   = title;
        MessageText.Text = message;
        IsVisible        = true;
        _tcs             = new TaskCompletionSource<bool>();
        return _tcs.Task;
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        IsVisible = false;
        // The null check covers a click before any ShowAsync call.
        _tcs?.TrySetResult(false);
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        IsVisible = false;
        _tcs?.TrySetResult(true);
    }
}
