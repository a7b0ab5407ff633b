/*
 * Shows an overlay for recording one sale and reports its outcome. Typing a code looks up the
 * product after a 500 ms pause and fills the read-only fields. The user enters a quantity, a
 * payment type and a client, and saving posts the sale to an endpoint chosen by the manager flag.
 * ShowAsync expects the fields that OnLoaded builds to exist already. It returns a task that
 * cancel completes with null and save completes with the validated code and quantity. Clients load
 * page by page into a collection the client combo shows, and the next page loads when its
 * drop-down is scrolled to the bottom.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SyreLia.Constants;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SyreLia.Views;

public partial class NewSaleDialog : UserControl
{
    /// <summary>
    /// Created anew by each ShowAsync call. Cancel completes it with null; save completes it with
    /// the dictionary filled by RequireText and RequireNumber, whatever the server answered.
    /// </summary>
    private TaskCompletionSource<Dictionary<string, string>?>? _tcs;


    /// <summary>
    /// Shared with the client combo as its ItemsSource, so appending a loaded page updates the
    /// drop-down in place. The walk-in entry always sits first.
    /// </summary>
    private readonly ObservableCollection<ClientDto> _clients = new();
    /// <summary>
    /// Number of the next page to request; it advances only after a non-empty page has been
    /// appended.
    /// </summary>
    private int _clientsPage = 1;
    private bool _hasMoreClients = true;
    /// <summary>
    /// Keeps a scroll event and ShowAsync from starting a second request while one is in flight.
    /// </summary>
    private bool _clientsLoading;
    /// <summary>
    /// Id 0 marks the walk-in client, and save sends it as a null ClientId.
    /// </summary>
    private static readonly ClientDto WalkInClient = new(){Id = 0,Name = "Klient Rastesor"};

    /// <summary>
    /// Assigned from outside; every HTTP request in this control goes through it.
    /// </summary>
    public SessionService Session;
    private MainWindow _mainWindow;
    private bool _isManager;
    /// <summary>
    /// Stays hidden until ShowAsync; the rows are built on the first Loaded event, not here.
    /// </summary>
    public NewSaleDialog()
    {
        InitializeComponent();
        IsVisible = false;
        Loaded += OnLoaded;
    }
    TextBox _codeBox ;
    TextBox _nameBox ;
    TextBox _salesPriceBox;
    TextBox _descriptionBox;
    TextBox _buyingPriceBox;
    TextBox _currencyBox;
    ComboBox _vatCombo;
    TextBox _quantityBox;
    ComboBox _quantityUnitCombo;
    ComboBox _paymentTypeCombo;
    ComboBox _clientCombo;
    bool _fieldsBuilt;
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Looked up on every Loaded event, because save uses it for notifications and for finding
        // the products view.
        _mainWindow = this.FindAncestorOfType<MainWindow>();
        // Loaded can fire again when the control is re-attached, and building twice would add
        // duplicate rows to FieldsPanel.
        if (_fieldsBuilt) return;
        _fieldsBuilt = true;
        BuildFixedFields();
    }

    private void BuildFixedFields()
    {
        _codeBox = AddTextRow(SpreadSheetColumns.CodeOrBarcode);
        // Only the code box is wired to a lookup; the remaining boxes are display-only and are
        // filled from the product response.
        _codeBox.TextChanged += HandleCodeBoxChange;
        _nameBox =  AddTextRow(SpreadSheetColumns.Name, enabled: false);
        _quantityBox = AddTextRow(SpreadSheetColumns.Quantity);
        _salesPriceBox = AddTextRow(SpreadSheetColumns.SalesPrice, enabled: false);
        _descriptionBox  = AddTextRow(SpreadSheetColumns.Description, multiline: true, enabled: false);
        _buyingPriceBox = AddTextRow(SpreadSheetColumns.BuyingPrice, enabled: false);
        _currencyBox = AddTextRow(SpreadSheetColumns.Currency, enabled: false);
        _vatCombo =  AddComboRow(SpreadSheetColumns.AllowedVatValues.ColumnName, SpreadSheetColumns.AllowedVatValues.Values, enabled: false);
        _quantityUnitCombo = AddComboRow(SpreadSheetColumns.AllowedQuantityUnitValues.ColumnName, SpreadSheetColumns.AllowedQuantityUnitValues.Values, enabled: false);
        _paymentTypeCombo = AddComboRow("Mënyra pagesës", Enum.GetNames<PaymentType>(), enabled: true);
        // Added before the combo is bound so it can be preselected, and so later pages append
        // after it.
        _clients.Add(WalkInClient);
        _clientCombo = AddObjectComboRow("Klienti", _clients);
        _clientCombo.SelectedItem = WalkInClient;
        _clientCombo.DropDownOpened += OnClientDropDownOpened;
        // Not awaited; rows appear in the combo as the page arrives, and errors are logged inside
        // LoadClientsAsync.
        LoadClientsAsync();


    }
    /// <summary>
    /// Replaced on each keystroke; cancelling the old one stops both its pending delay and any
    /// request that delay had started.
    /// </summary>
    CancellationTokenSource? _codeBoxDebounceCts;
    private async void HandleCodeBoxChange(object? sender, TextChangedEventArgs e)
    {
        // Blank text starts no lookup and leaves the previously filled fields as they are.
        if (string.IsNullOrWhiteSpace(_codeBox.Text)) return;
        _codeBoxDebounceCts?.Cancel();
        _codeBoxDebounceCts = new CancellationTokenSource();
        ErrorText.IsVisible = false;
        ErrorText.Text = "";
        try
        {
            // Only text left unchanged for 500 ms gets past this delay; typing "123" quickly
            // cancels the waits for "1" and "12".
            await Task.Delay(500, _codeBoxDebounceCts.Token);
            // Managers look products up through the employee route; both routes put the typed code
            // in the path.
            var endpoint =  _isManager ? $"api/products/employee/{_codeBox.Text}" : $"api/products/{_codeBox.Text}";
            var res = await Session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get,endpoint), _codeBoxDebounceCts.Token);
            // Only 404 is treated as not found here; any other status goes on to parsing.
            if (res.StatusCode == HttpStatusCode.NotFound)
            {
                ShowError("Produkti nuk u gjet");
                return;
            }
            var productData = await res.Content.ReadFromJsonAsync<ProductDto>();
            if (productData == null)
            {
                ShowError("Produkti nuk u gjet");
                return;
            }
            // A key missing from Data gives an empty text. The quantity box is not filled; only
            // its placeholder changes.
            _nameBox.Text = productData.Data.TryGetValue(SpreadSheetColumns.Name, out var rawName) ? rawName?.ToString() : "";
            _quantityBox.PlaceholderText = $"Sasia ketu";
            _salesPriceBox.Text = productData.Data.TryGetValue(SpreadSheetColumns.SalesPrice, out var rawSalesPrice) ? rawSalesPrice?.ToString() : "";
            _vatCombo.SelectedItem = productData.Data.TryGetValue(SpreadSheetColumns.VAT, out var rawVAT) ? rawVAT?.ToString() : "";
            _quantityUnitCombo.SelectedItem = productData.Data.TryGetValue(SpreadSheetColumns.QuantityUnit, out var rawQuantityUnit) ? rawQuantityUnit?.ToString() : "";
            _descriptionBox.Text = productData.Data.TryGetValue(SpreadSheetColumns.Description, out var rawDescription) ? rawDescription?.ToString() : "";
            _buyingPriceBox.Text = productData.Data.TryGetValue(SpreadSheetColumns.BuyingPrice, out var rawBuyingPrice) ? rawBuyingPrice?.ToString() : "";
            _currencyBox.Text = productData.Data.TryGetValue(SpreadSheetColumns.Currency, out var rawCurrency) ? rawCurrency?.ToString() : "";
        }
        catch (OperationCanceledException) { } // validation was cancelled by next keystroke
        catch (Exception ex)
        {
            ShowError("Diqka shkoi gabim.");
            Logger.Error(ex.Message);
        }
    }

    private static TextBlock CreateLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
        };
        // Bound as a resource observable, so the label colour follows changes to the
        // TextMutedBrush resource.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextMutedBrush"));
        return label;
    }

    private TextBox AddTextRow(string label, bool multiline = false, bool enabled = true)
    {
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(CreateLabel(label));
        var tb = new TextBox
        {
            AcceptsReturn = multiline,
            Height = multiline ? 70 : double.NaN,
            TextWrapping = TextWrapping.Wrap,
            IsEnabled = enabled
        };
       
        row.Children.Add(tb);
        // Text rows are appended at the end of FieldsPanel, unlike combo rows.
        FieldsPanel.Children.Insert(FieldsPanel.Children.Count, row);
        return tb;
    }

    private ComboBox AddComboRow(string label, IEnumerable<string> options, bool enabled = true)
    {
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(CreateLabel(label));
        var combo = new ComboBox
        {
            ItemsSource = options.ToList(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = enabled
        };
        row.Children.Add(combo);
        // Inserted three positions before the current end; with N children in the panel, the row
        // lands at index N - 3.
        FieldsPanel.Children.Insert(FieldsPanel.Children.Count - 3, row);
        return combo;
    }

    private ComboBox AddObjectComboRow(string label, IEnumerable<object> options)
    {
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(CreateLabel(label));
        var combo = new ComboBox
        {
            ItemsSource = options,
            DisplayMemberBinding = new Binding(nameof(ClientDto.Name)),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        row.Children.Add(combo);
        FieldsPanel.Children.Insert(FieldsPanel.Children.Count - 3, row);
        return combo;
    }

    private async Task LoadClientsAsync()
    {
        // Returns at once while a load is running or after the last page, so repeated scroll
        // events and ShowAsync calls cost nothing.
        if (_clientsLoading || !_hasMoreClients) return;
        _clientsLoading = true;
        try
        {
            var res = await Session.FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Get, $"api/clients?page={_clientsPage}"));
            // A failed status is logged and leaves the page number unchanged, so the next trigger
            // asks for the same page again.
            if (!res.IsSuccessStatusCode)
            {
                Logger.HttpError(HttpMethod.Get.ToString(), $"api/clients?page={_clientsPage}",
                    res.StatusCode.ToString(), await res.Content.ReadAsStringAsync());
                return;
            }

            var data = await res.Content.ReadFromJsonAsync<List<ClientDto>>();
            if (data == null || data.Count == 0)
            {
                _hasMoreClients = false;
                return;
            }

            foreach (var c in data) _clients.Add(c);
            _clientsPage++;
            // Fewer than 50 rows marks the last page. For example, 50 rows move the page to 2 with
            // more expected; then 12 rows move it to 3 and stop further loads.
            if (data.Count < 50) _hasMoreClients = false;
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed; the finally block still clears the loading flag
            // so later loads can run.
            Logger.Error(ex.Message);
        }
        finally
        {
            _clientsLoading = false;
        }
    }

    private void OnClientDropDownOpened(object? sender, EventArgs e)
    {
        // Posted at Loaded priority so the drop-down's visual tree, with its ScrollViewer, exists
        // before it is searched.
        Dispatcher.UIThread.Post(() =>
        {
            var scrollViewer = _clientCombo.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            if (scrollViewer is null) return;
            // Removing the handler before adding it keeps one subscription however often the
            // drop-down opens.
            scrollViewer.ScrollChanged -= OnClientDropdownScrolled;
            scrollViewer.ScrollChanged += OnClientDropdownScrolled;
        }, DispatcherPriority.Loaded);
    }

    private void OnClientDropdownScrolled(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        // Trigger when scrolled to within 1px of the bottom
        if (sv.Extent.Height - sv.Viewport.Height <= sv.Offset.Y + 1)
            LoadClientsAsync();
    }
    public Task<Dictionary<string, string>?> ShowAsync(bool isManager = false)
    {
        // The flag picks both the lookup route and the save endpoint until the next ShowAsync
        // call.
        _isManager = isManager;
        ClearForm();
        // The control loads with the main window, before anyone signs in, so the first page is
        // (re)requested here; LoadClientsAsync ignores the call once the last page was read.
        _ = LoadClientsAsync();
        IsVisible = true;
        _tcs = new TaskCompletionSource<Dictionary<string, string>?>();
        return _tcs.Task;
    }
    /// <summary>
    /// The payment type combo is not reset, so the previous choice carries over; the client goes
    /// back to walk-in.
    /// </summary>
    private void ClearForm()
    {
        ErrorText.IsVisible = false;
        ErrorText.Text = "";
        _codeBox.Text = "";
        _nameBox.Text = "";
        _salesPriceBox.Text = "";
        _descriptionBox.Text = "";
        _buyingPriceBox.Text= "";
        _currencyBox.Text = "";
        _vatCombo.SelectedItem = null;
        _quantityBox.Text = "";
        _quantityUnitCombo.SelectedItem = null;
        _clientCombo.SelectedItem = WalkInClient;
        
        
    }
    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        IsVisible = false;
        // TrySetResult does nothing if the task was already completed.
        _tcs?.TrySetResult(null);
    }

    /// <summary>
    /// A validation failure shows ErrorText and keeps the dialog open. Past validation the dialog
    /// hides before the request, and the outcome is reported through main-window notifications, not
    /// inside the dialog.
    /// </summary>
    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        var result = new Dictionary<string, string>();
        if (!RequireText(SpreadSheetColumns.Code, _codeBox.Text, result)) return;
        if (!RequireNumber(SpreadSheetColumns.Quantity, _quantityBox.Text, result)) return;
        // Parse cannot fail here because RequireNumber already parsed the same text with the same
        // culture.
        var chosenQuantity = double.Parse(_quantityBox.Text!);
        // The combo items are the enum's own names, so any selected item parses back; only an
        // empty selection fails.
        if (_paymentTypeCombo.SelectedItem is not string selectedPaymentType
            || !Enum.TryParse<PaymentType>(selectedPaymentType, out var parsedPaymentType))
        {
            ShowError("Fusha \"Mënyra pagesës\" është e detyrueshme.");
            return;
        }
       
        ErrorText.IsVisible = false;
        IsVisible = false;
        // No selection falls back to the walk-in client, which is sent as a null ClientId.
        var selectedClient = (_clientCombo.SelectedItem as ClientDto) ?? WalkInClient;
        
        try
        {
            //send request to create sale 
            var endpoint = _isManager ?  "api/sales/manager/bills" : "api/sales";
            object requestBody;
            if (_isManager)
            {
                // The manager endpoint takes a Values array, here always holding one line.
                requestBody = new
                {
                    Values = new[]
                    {
                        new { Code = _codeBox.Text, Quantity = chosenQuantity, ClientId = selectedClient.Id != 0 ? selectedClient.Id : (long?)null, PaymentType = parsedPaymentType }
                    }
                };
            }
            else
            {
                requestBody = new
                {
                    Code = _codeBox.Text,
                    Quantity = chosenQuantity,
                    ClientId = selectedClient.Id != 0 ? selectedClient.Id : (long?)null,
                    PaymentType = parsedPaymentType
                };
            }
            var res = await Session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Post,endpoint) { Content = JsonContent.Create(requestBody)});
            var errorContent = await res.Content.ReadAsStringAsync();
            // Only a 400 response logs its body. Other failures just notify, with a separate
            // message for 500.
            if (res.StatusCode == HttpStatusCode.BadRequest)
            {
                errorContent = await res.Content.ReadAsStringAsync();
                _mainWindow._notificationManager.Show(new Notification()
                {
                    Title = "Gabim", Message = "Kërkesa juaj është gabim.", Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(8)
                });
                Logger.HttpError(HttpMethod.Post.ToString(), endpoint, res.StatusCode.ToString(), errorContent);
            }
            else if (!res.IsSuccessStatusCode)
            {
                _mainWindow._notificationManager.Show(new Notification()
                {
                    Title = "Gabim", Message = res.StatusCode == HttpStatusCode.InternalServerError ? "Gabim në server." : "Diqka shkoi gabim. Provo përsëri.", Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(8)
                });
            }
            else
            {
                _mainWindow._notificationManager.Show(new Notification()
                {
                    Title = "Sukses", Message = "Shitja u shtua me sukses.", Type = NotificationType.Success,
                    Expiration = TimeSpan.FromSeconds(8)
                });

                // The local stock shown in ProductsView is lowered by the sold quantity; without
                // that view or its view model the step is skipped.
                var productsView = _mainWindow.FindDescendantOfType<ProductsView>();
                if (productsView?.DataContext is ProductsViewModel pvm)
                {
                    pvm.DecreaseProductQuantity(_codeBox.Text, chosenQuantity);
                }
            }
        }
        catch(Exception ex)
        {
            _mainWindow._notificationManager.Show(new Notification()
            {
                Title = "Gabim", Message = "Diqka shkoi gabim.", Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
            Logger.Error(ex.Message);
        }
        // Reached on success, on server errors and after exceptions alike, so the caller's task
        // always completes once validation passes.
        _tcs?.TrySetResult(result);
    }

    private bool RequireText(string label, string? value, Dictionary<string, string> result)
    {
        if (string.IsNullOrWhiteSpace(value)) { ShowError($"Fusha \"{label}\" është e detyrueshme."); return false; }
        // Stores the trimmed value under the label, which also names the field in the error
        // message.
        result[label] = value.Trim();
        return true;
    }

    private bool RequireNumber(string label, string? value, Dictionary<string, string> result)
    {
        // Parsing uses the current culture, so whether "2.5" or "2,5" is accepted depends on the
        // system settings.
        if (string.IsNullOrWhiteSpace(value) || !double.TryParse(value, out _)) { ShowError($"Fusha \"{label}\" duhet të jetë një numër i vlefshëm."); return false; }
        result[label] = value.Trim();
        return true;
    }
    private void ShowError(string message) { ErrorText.Text = message; ErrorText.IsVisible = true; }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter pressed in any focused child bubbles here and runs the same validation and save as
        // the button.
        if (e.Key == Key.Enter)
        {
            OnSaveClick(this, new RoutedEventArgs());
        }
        base.OnKeyDown(e);
    }
}
