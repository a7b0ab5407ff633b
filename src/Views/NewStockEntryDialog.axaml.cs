/*
 * Drives a form, hidden at first, that creates a stock record for one product in one unit. Making
 * it visible resets the fields and loads the unit list. Typing runs a debounced product search,
 * and the user picks one result from it. Save checks the pick, the unit and the quantity, then
 * passes them to the stock service. Success raises Saved and Cancel raises Cancelled, while
 * failures show a message in the error text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.Views;

public partial class NewStockEntryDialog : UserControl
{
    private LookupService _lookup = null!;
    private UnitStockService _stock = null!;
    private ProductPickItem? _selected;
    /// <summary>
    /// Set around code that changes SearchBox.Text, so that setting the text does not start a new
    /// search or clear the picked product.
    /// </summary>
    private bool _suppressSearch;
    /// <summary>
    /// Only the newest search keeps a live token, and each keystroke cancels the one before it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _searchCts;

    public event Action? Saved;
    public event Action? Cancelled;

    public NewStockEntryDialog()
    {
        InitializeComponent();
        IsVisible = false;

        SearchBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
                OnSearchTextChanged();
        };

        // Each time the dialog turns visible it starts from a blank form and reloads the units, so
        // nothing from the previous entry is left behind.
        PropertyChanged += async (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible)
            {
                ResetForm();
                await LoadUnitsAsync();
            }
        };
    }

    /// <summary>
    /// Must be called before the dialog is first shown, because the visibility handler and the
    /// search both use these services straight away.
    /// </summary>
    public void Init(LookupService lookup, UnitStockService stock)
    {
        _lookup = lookup;
        _stock = stock;
    }

    private void ResetForm()
    {
        _selected = null;
        _suppressSearch = true;
        SearchBox.Text = "";
        _suppressSearch = false;
        QuantityBox.Text = "";
        UnitCombo.SelectedItem = null;
        ResultsList.ItemsSource = null;
        ResultsList.IsVisible = false;
        SearchStatus.IsVisible = false;
        HideError();
    }

    private async System.Threading.Tasks.Task LoadUnitsAsync()
    {
        try
        {
            UnitCombo.ItemsSource = await _lookup.GetAllUnitsAsync();
        }
        catch
        {
            ShowError("Njësitë nuk u ngarkuan.");
        }
    }

    private async void OnSearchTextChanged()
    {
        if (_suppressSearch)
            return;

        // Any edit to the text drops the earlier pick, so Save cannot use a product that no longer
        // matches the box.
        _selected = null;

        _searchCts?.Cancel();
        _searchCts = new System.Threading.CancellationTokenSource();
        var ct = _searchCts.Token;

        var query = SearchBox.Text?.Trim() ?? "";

        // Queries of zero or one character clear the results and do not call the service at all.
        if (query.Length < 2)
        {
            ResultsList.ItemsSource = null;
            ResultsList.IsVisible = false;
            SearchStatus.IsVisible = false;
            return;
        }

        try
        {
            // A 300 ms pause. If another keystroke arrives first, the cancel throws here and only
            // the last text is searched.
            await System.Threading.Tasks.Task.Delay(300, ct);

            var items = await _lookup.SearchProductsAsync(query, ct);
            // The token is checked again because cancellation can arrive after the search has
            // already returned its items.
            if (ct.IsCancellationRequested)
                return;

            ResultsList.ItemsSource = items;
            ResultsList.IsVisible = items.Count > 0;

            SearchStatus.Text = items.Count == 0 ? "Nuk u gjet asnjë produkt." : null;
            SearchStatus.IsVisible = items.Count == 0;
        }
        catch (OperationCanceledException)
        {
            // expected on rapid typing
        }
        catch
        {
            SearchStatus.Text = "Kërkimi dështoi.";
            SearchStatus.IsVisible = true;
        }
    }

    private void OnProductSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing ItemsSource below raises this event again with no selection, and that call ends
        // here.
        if (ResultsList.SelectedItem is not ProductPickItem item)
            return;

        _selected = item;
        // A search still pending for older text must not refill the list over this pick.
        _searchCts?.Cancel();

        _suppressSearch = true;
        SearchBox.Text = item.Name;
        _suppressSearch = false;

        ResultsList.ItemsSource = null;
        ResultsList.IsVisible = false;

        SearchStatus.Text = $"Zgjedhur: {item.Name} ({item.Subtitle})";
        SearchStatus.IsVisible = true;
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        HideError();

        if (_selected is null)
        {
            ShowError("Zgjidh një produkt.");
            return;
        }

        if (UnitCombo.SelectedItem is not Unit unit)
        {
            ShowError("Zgjidh një njësi.");
            return;
        }

        // A comma is treated as the decimal point. For example, "2,5" becomes 2.5 and is accepted,
        // and 0 is allowed. "1.2345" rounds to 1.235, which does not equal the input, so it is
        // rejected.
        var quantityText = (QuantityBox.Text ?? "").Trim().Replace(',', '.');
        if (!decimal.TryParse(quantityText, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var quantity)
            || quantity < 0 || decimal.Round(quantity, 3) != quantity)
        {
            ShowError("Sasia nuk është e vlefshme (maksimumi 3 shifra pas pikës).");
            return;
        }

        // The button is disabled while the call runs, so repeated clicks cannot send duplicate
        // creates. The finally block turns it back on whatever the outcome.
        SaveButton.IsEnabled = false;

        try
        {
            var result = await _stock.CreateAsync(_selected.Id, unit.Id, quantity);

            if (result.Ok)
            {
                Saved?.Invoke();
            }
            else
            {
                // Error codes from the service are matched to user messages. Any code not listed
                // here gets the generic message.
                var message = result.Error switch
                {
                    "stock-already-exists" => "Ky produkt ka tashmë stok në këtë njësi.",
                    "product-not-found" => "Produkti nuk u gjet.",
                    "unit-not-found" => "Njësia nuk u gjet.",
                    "invalid-quantity" => "Sasia nuk është e vlefshme.",
                    _ => "Ndodhi një gabim i panjohur."
                };
                ShowError(message);
            }
        }
        catch
        {
            ShowError("Ndodhi një gabim i panjohur.");
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    private void HideError() => ErrorText.IsVisible = false;
}
