/*
 * Code-behind for a stock view that gets its view model from the service provider, sets it as
 * DataContext and keeps a typed reference for its handlers. The scroll handlers ask the view model
 * for more stock or more search results near the bottom. The click, key and focus handlers drive
 * the product search overlay through SelectSearchProductCommand and IsProductSearchOpen. Changes
 * to HasPendingChanges toggle the save button's "show" class.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.ViewModels;
using System;
using System.Linq;

namespace SyreLia.Views
{
    public partial class UnitStockView : UserControl
    {
        private readonly UnitStockViewModel _vm;

        public UnitStockView(IServiceProvider service)
        {
            InitializeComponent();
            // GetRequiredService throws if UnitStockViewModel is not registered, so the view
            // cannot be built without it.
            var viewModel = service.GetRequiredService<UnitStockViewModel>();
            DataContext = viewModel;
            _vm = viewModel;

            // Wire HasPendingChanges to the "show" class that drives the save-button
            // slide-in animation.
            viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(viewModel.HasPendingChanges))
                {
                    // Set adds the class when true and removes it when false, so the button hides
                    // again once pending changes clear.
                    SaveButton.Classes.Set("show", viewModel.HasPendingChanges);
                }
            };
        }

        private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            if (sender is not ScrollViewer sv) return;
            // Trigger next page load when the user is within ~1 px of the bottom
            if (sv.Extent.Height - sv.Viewport.Height <= sv.Offset.Y + 1)
            {
                // The task is discarded, so each scroll event at the bottom starts another call.
                _ = _vm.LoadStockAsync();
            }
        }

        private void OnSearchResultsScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            if (sender is not ScrollViewer sv) return;
            // With extent 1000, viewport 400 and offset 599, the test gives 600 <= 600, so loading
            // starts.
            if (sv.Extent.Height - sv.Viewport.Height <= sv.Offset.Y + 1)
            {
                _ = _vm.LoadMoreSearchResultsAsync();
            }
        }

        private void OnSearchItemClick(object? sender, RoutedEventArgs e)
        {
            // Each result button's DataContext is its StockProductItem, which is passed straight
            // to the selection command.
            if (sender is Button btn && btn.DataContext is StockProductItem item)
            {
                _vm.SelectSearchProductCommand.Execute(item);
            }
        }

        private void OnProductSearchKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Close the overlay on Enter.
                _vm.IsProductSearchOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                // Select the first result item.
                var first = _vm.ProductSearchResults.FirstOrDefault();
                // With no results, Down stays unhandled and keeps its default behaviour.
                if (first != null)
                {
                    _vm.SelectSearchProductCommand.Execute(first);
                    e.Handled = true;
                }
            }
        }

        /// <summary>Re-open the search overlay when the search box regains focus with content.</summary>
        private void OnProductSearchGotFocus(object? sender, RoutedEventArgs e)
        {
            // Both checks are needed, so leftover results reopen the overlay only while the search
            // text is not blank.
            if (_vm.ProductSearchResults.Count > 0 && !string.IsNullOrWhiteSpace(_vm.ProductSearchText))
                _vm.IsProductSearchOpen = true;
        }
    }
}
