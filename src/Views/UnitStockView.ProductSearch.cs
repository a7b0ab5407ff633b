/*
 * Connects the unit stock view's product search box and scroll areas to its view model. Focus
 * moves to the search box on load. Arrow keys move the result selection, Enter adds the selected
 * product and scrolls the main area down, and Escape closes the popup. Scrolling the main area
 * toggles the save button's "show" class, and scrolling the result list asks the view model to
 * load more.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class UnitStockView : UserControl
{
    public UnitStockView()
    {
        AvaloniaXamlLoader.Load(this);
        Loaded += (_, _) => FocusSearchBox();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        FocusSearchBox();
    }

    public void FocusSearchBox()
    {
        // Posted at Input priority so focus and select-all run later from the dispatcher queue; a
        // missing box is skipped.
        Dispatcher.UIThread.Post(() =>
        {
            var box = this.FindControl<TextBox>("ProductSearchBox");
            box?.Focus();
            box?.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void OnProductSearchGotFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is UnitStockViewModel { SearchResults.Count: > 0 } vm)
            vm.IsSearchPopupOpen = true;
    }

    private void OnProductSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not UnitStockViewModel vm) return;

        bool results = vm.SearchResults.Count > 0;
        bool handled = true;
        switch (e.Key)
        {
            case Key.Down:
                // The popup reopens only when the view model reports that the selection moved.
                if (results && vm.AddSelectionDown()) vm.IsSearchPopupOpen = true;
                break;
            case Key.Up:
                if (results && vm.AddSelectionUp()) vm.IsSearchPopupOpen = true;
                break;
            case Key.Enter:
                if (vm.AddSelectedProduct()) BringAddedProductIntoView(vm);
                break;
            case Key.Escape:
                vm.IsSearchPopupOpen = false;
                break;
            default:
                // Returns without setting Handled, so ordinary typing still reaches the TextBox.
                return;
        }
        if (handled) e.Handled = true;
    }

    private void BringAddedProductIntoView(UnitStockViewModel vm)
    {
        // Deferred so the scroll reads the extent when the posted work runs, not during the key
        // handler.
        Dispatcher.UIThread.Post(() =>
        {
            var scrollViewer = this.FindControl<ScrollViewer>("MainScrollViewer");
            if (scrollViewer != null)
                scrollViewer.Offset = new Vector(scrollViewer.Offset.X, scrollViewer.Extent.Height);
        }, DispatcherPriority.Loaded);
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (e.Source is not ScrollViewer scrollViewer) return;
        if (DataContext is not UnitStockViewModel vm) return;

        // For example, Y = 100 adds "show" and Y = 150 removes it.
        bool shouldShow = scrollViewer.Offset.Y < 120;
        var saveButton = this.FindControl<Button>("SaveButton");
        if (saveButton == null) return;

        if (shouldShow)
            saveButton.Classes.Add("show");
        else
            saveButton.Classes.Remove("show");
    }

    /// <summary>
    /// Runs on every scroll change, and the view model decides whether the bottom is reached.
    /// </summary>
    void OnSearchResultsScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        (DataContext as UnitStockViewModel)?.LoadMoreWhenAtBottom();
    }
}
