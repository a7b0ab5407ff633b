/*
 * Shows an in-window dialog that collects client and order details for a pay slip built from a POS
 * cart. The slip is saved with POST, or with PATCH when the dialog was opened for an existing
 * slip, and the slip is then printed. ShowAsync fills and shows the form and returns a task that
 * Close completes with true after a successful save or false on cancel. Typing a name runs a
 * delayed, paged client search whose results fill a popup, and scrolling near its bottom loads the
 * next page. Picking a result locks the client fields, and the save then sends that client's id
 * instead of a new client. After saving, the slip is fetched again, rendered to a PDF and sent to
 * a chosen printer.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using QuestPDF.Fluent;

namespace SyreLia.Views;

public partial class NewPaySlipDialog : UserControl
{
    /// <summary>
    /// Completed by Close; its task is the value ShowAsync hands to the caller.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;
    private readonly ObservableCollection<ClientDto> _clients = new();
    private ClientDto? _selectedClient;
    private ClientDto? _editingClient;
    /// <summary>
    /// Id of the slip being edited; it is put into the PATCH path when saving.
    /// </summary>
    private long? _editingId;
    private bool _isSaving;
    private ObservableCollection<POSCartLine>? _cart;
    /// <summary>
    /// Next result page to request; it restarts at 1 for each new query, selection or close.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Cancelled whenever a newer search starts, so only the latest search outlives its delay.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Set while a search request runs, so that scroll events do not start an overlapping page
    /// load.
    /// </summary>
    private bool _isLoadingPage;

    /// <summary>
    /// Null while the control is not attached to a window that implements IDialogHost.
    /// </summary>
    private IDialogHost? Host => TopLevel.GetTopLevel(this) as IDialogHost;

    public NewPaySlipDialog()
    {
        InitializeComponent();
        // Stays hidden until ShowAsync; the results list is bound once to the shared collection,
        // which later code clears and refills.
        IsVisible = false;
        ResultsList.ItemsSource = _clients;
       
    }

    public Task<bool> ShowAsync(
        ObservableCollection<POSCartLine> cart,
        PaySlipDto? existing = null)
    {
        // The cart is shown as is and read again at save time, so changes made to it meanwhile go
        // into the payload.
        _cart = cart;
        ProductsList.ItemsSource = _cart;
        _editingClient = existing?.Client;
        _editingId = existing?.Id;

        TitleText.Text = existing == null ? "Fletëpagesë e re" : "Ndrysho fletëpagesën";
        NameBox.Text = existing?.Client.Name ?? "";
        CountryBox.Text = existing?.Client.Country ?? "";
        CityBox.Text = existing?.Client.City ?? "";
        PhoneBox.Text = existing?.Client.PhoneNumber ?? "";
        UniqueNumberBox.Text = existing?.Client.UniqueNumber ?? "";

        // These fields are not stored on an existing slip's client, so they start empty even when
        // editing.
        AddressBox.Text = "";
        PhoneBox2.Text = "";
        DescriptionBox.Text = "";
        DepositBox.Text = "";
        StartDatePicker.SelectedDate = null;
        EndDatePicker.SelectedDate = null;


        // An existing slip keeps its client, so the identity fields are locked; Close unlocks them
        // again.
        if (_editingClient != null)
        {
            NameBox.IsEnabled = false;
            CountryBox.IsEnabled = false;
            CityBox.IsEnabled = false;
            PhoneBox.IsEnabled = false;
            UniqueNumberBox.IsEnabled = false;
        }

        ErrorText.IsVisible = false;
        ErrorText.Text = "";
        IsVisible = true;

        _tcs = new TaskCompletionSource<bool>();
        return _tcs.Task;
    }

    private void OnNameBoxChanged(object sender, TextChangedEventArgs e)
    {
      // Any edit to the name starts again at page 1, so the next non-empty result replaces the
      // list instead of adding to it.
      _page = 1;
      _ = ClientSearchAsync();
    }

    private async Task ClientSearchAsync()
    {
        // No lookup is needed when editing, because the client is fixed.
        if (_editingClient != null) return;

        // The old search is cancelled even when this call returns early below, so a selection also
        // stops a pending delayed lookup.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;
        // A picked client fills NameBox itself, which must not search and reopen the popup.
        if (_selectedClient != null) return;

        var query = NameBox.Text?.Trim();

        // Clearing the box empties the results and resets paging without a request.
        if (string.IsNullOrWhiteSpace(query))
        {
            _clients.Clear();
            _page = 1;
            return;
        }

        try
        {
            _isLoadingPage = true;
            if (Host == null)
            {
                Logger.Error("Host is empty" + DateTime.UtcNow.ToString());
                ErrorText.Text = "Host-i eshte i zbrazet. Kontaktoni programerin";
                return;
            }
            // 500 ms debounce: a newer keystroke cancels this token, the delay throws, and the
            // catch below logs it, so only the last pause in typing reaches the server.
            await Task.Delay(500, token);
            bool isEmployee = Host.Session.IsEmployee;
            var escapedQuery = Uri.EscapeDataString(query);
            // Employees and owners use different endpoints; the query is escaped and the current
            // page number is appended.
            var url = isEmployee 
                ? $"api/clients/employee/search?query={escapedQuery}&page={_page}"
                : $"api/clients/search?query={escapedQuery}&page={_page}";
           
            var response = await Host.Session.FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url)
            );

            var result = await response.Content
                .ReadFromJsonAsync<List<ClientDto>>();

            // An empty or null result leaves the list and _page as they are, so scrolling past the
            // last page keeps asking for the same page.
            if (result?.Count > 0)
            {
                ResultsPopup.IsOpen = true;
                // Page 1 replaces earlier results; later pages are added to the end.
                if (_page == 1)
                {
                    _clients.Clear();
                }

                foreach (var c in result)
                    _clients.Add(c);

                // The page number only advances after a non-empty page has been added.
                _page++;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
        }
        finally
        {
            _isLoadingPage = false;
        }
    }
    private async void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
          // Only downward scrolling can load more; upward or zero movement returns at once.
          if(e.Source is not ScrollViewer scroll || e.OffsetDelta.Y <= 0)
                return;
            if (_isLoadingPage)
                return;

            // Loads when the viewport is within 24 px of the bottom. With an extent of 1000 and a
            // viewport of 300, an offset of 676 gives 976 ≥ 976 and loads.
            if (scroll.Offset.Y + scroll.Viewport.Height
                >= scroll.Extent.Height - 24)
            {
                var query = NameBox.Text?.Trim();
                if (string.IsNullOrWhiteSpace(query))
                    return;

                try
                {
                    // Goes through the same path as typing, so it waits the same 500 ms and asks
                    // for the current _page.
                    await ClientSearchAsync();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                     Logger.Error(ex.Message);
                }
            }
        

        }
    private void OnClientClick(object? sender, RoutedEventArgs e)
    {
        // Each result button carries its client id in Tag; other senders are ignored.
        if (sender is not Button { Tag: long id })
            return;

       // Set before NameBox.Text changes, so the search that the change triggers returns early.
       _selectedClient = _clients.FirstOrDefault(c => c.Id == id);

        NameBox.IsEnabled = false;
        NameBox.Text = _selectedClient!.Name;
        CountryBox.IsEnabled = false;
        CountryBox.Text = _selectedClient.Country;
        CityBox.IsEnabled = false;
        CityBox.Text = _selectedClient.City;
        PhoneBox.IsEnabled = false;
        PhoneBox.Text = _selectedClient.PhoneNumber;
        UniqueNumberBox.IsEnabled = false;
        UniqueNumberBox.Text = _selectedClient.UniqueNumber;

        // Closing the popup and clearing results resets paging for any later search.
        ResultsPopup.IsOpen = false;
        _clients.Clear();
        _page = 1;

    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Runs from the Save button and from Enter; _isSaving stops a second save while one is
    /// running.
    /// </summary>
    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_isSaving || Host is not { } host) return;

        // All eight text fields are required, and they are checked in this order; only the first
        // empty one is reported.
        foreach (var (label, value) in new[]
        {
        ("Emri", NameBox.Text),
        ("Shteti", CountryBox.Text),
        ("Qyteti", CityBox.Text),
        ("Adresa", AddressBox.Text),
        ("Telefoni", PhoneBox.Text),
        ("Telefoni 2", PhoneBox2.Text),
        ("Numri Unik", UniqueNumberBox.Text),
        ("Parapagesa", DepositBox.Text),
    })
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                ShowError($"Fusha \"{label}\" është e detyrueshme.");
                return;
            }
        }
        if (StartDatePicker.SelectedDate == null || EndDatePicker.SelectedDate == null)
        {
            ShowError("Të dy datat janë të detyrueshme.");
            return;
        }

        // Only the date part is compared, so a slip may start and end on the same day.
        var orderDate = StartDatePicker.SelectedDate.Value.Date;
        var expectedDate = EndDatePicker.SelectedDate.Value.Date;
        if (expectedDate < orderDate)
        {
            ShowError("Data e mbarimit duhet të jetë pas asaj të fillimit.");
            return;
        }

        // A comma is read as the decimal point, so "12,50" parses as 12.50. Only a decimal point
        // is allowed, so "-5" or "1,000.50" are rejected.
        if (!decimal.TryParse(DepositBox.Text.Trim().Replace(',', '.'),
        System.Globalization.NumberStyles.AllowDecimalPoint,
        CultureInfo.InvariantCulture,
        out var depositValue))
        {
            ShowError("Parapagesa duhet të jetë numër valid.");
            return;
        }

        ErrorText.IsVisible = false;

        // Each cart line becomes one product; the code is used, or the barcode when the code is
        // null, and the price is the line total.
        var payload = new NewPaySlipBody
        {
            Products = _cart!.Select(p => new PaySlipProducts
            {
                CodeOrBarcode = p.Code??p.BarCode,
                Name = p.Name,
                Price = (decimal)p.LineTotal,
            }).ToList(),
            OrderDate = orderDate,
            ExpectedFinishDate = expectedDate,
            Address = AddressBox.Text.Trim(),
            PhoneNumber2 = PhoneBox2.Text.Trim(),
            Deposit = depositValue,
            Description = DescriptionBox.Text ?? "",
        };


        // A picked client is sent by id; otherwise the typed fields are sent as a new client.
        if (_selectedClient != null)
        {
            payload.ClientId = _selectedClient.Id;

        }

        else
        {
            payload.NewClient = new ClientDto
            {
                Name = NameBox.Text,
                Country = CountryBox.Text,
                City = CityBox.Text,
                PhoneNumber = PhoneBox.Text,
                UniqueNumber = UniqueNumberBox.Text,


            };
        }

        var isEmployee = Host.Session.IsEmployee;

        // Employee saves also carry the employee and unit ids from the employee session.
        if (isEmployee)
        {
            payload.EmployeeId = Host.Session.EmployeeSession?.Id;
            payload.UnitId = Host.Session.EmployeeSession?.UnitId;


        }

        // The slip is treated as new when no client came from an existing slip. For example, an
        // employee editing slip 42 sends PATCH api/payslips/employee/42.
        var isNew = _editingClient == null;
        // POST creates a slip; PATCH, on the slip's own path, is used when the dialog was opened
        // for an existing slip.
        var method = isNew ? HttpMethod.Post : HttpMethod.Patch;
        var url = (isEmployee ? "api/payslips/employee" : "api/payslips") + (isNew ? "" : $"/{_editingId}");

        _isSaving = true;

        try
        {
            var response = await host.Session.FetchWithAuthAsync(
               
                () => new HttpRequestMessage(method, url)
                {
                    Content = JsonContent.Create(payload)
                }
            );

            var raw = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Only 400 and 500 get their own message; every other failure status shows a
                // general retry message.
                var message = response.StatusCode switch
                {
                    HttpStatusCode.BadRequest => "Kërkesa juaj është gabim.",
                    HttpStatusCode.InternalServerError => "Gabim në server.",
                    _ => "Diqka shkoi gabim. Provo përsëri."
                };
                Notify("Gabim", message, NotificationType.Error);

                var errorMessage = await response.Content.ReadAsStringAsync();


                
                Logger.HttpError(method.ToString(), url, response.StatusCode.ToString(), errorMessage);




                return;
            }
            // The saved slip is read from the body only for its id, which PrintAsync uses to fetch
            // the full slip.
            var created = await response.Content
                        .ReadFromJsonAsync<PaySlipDto>();

            // Printing runs before Close, so the dialog stays visible until printing finishes or
            // is cancelled.
            if (created != null && TopLevel.GetTopLevel(this) is POSWindow window)
                await PrintAsync(window, host, created.Id);

            Close(true);

            Notify("Sukses",
                isNew ? "Fletëpagesa u shtua me sukses." : "Fletëpagesa u përditësua me sukses.",
                NotificationType.Success);


        }
      
        catch (HttpRequestException)
        {
            // Network failures in sending or reading get a connection message; the form stays open
            // with its input.
            Notify("Gabim", "Nuk ka lidhje me internetin", NotificationType.Error);
        }
        catch (Exception ex)
        {
            Notify("Gabim", "Diqka shkoi gabim.", NotificationType.Error);

            Logger.Error(ex.Message);
        }
        finally
        {
            // Reset on every path, so the form can be submitted again after an error.
            _isSaving = false;
        }
    }

    /// <summary>
    /// Hides the form and resets search and selection state before completing the waiting task;
    /// TrySetResult does not throw if the task is already done.
    /// </summary>
    private void Close(bool result)
    {
        IsVisible = false;

        _clients.Clear();

        _isLoadingPage = false;
        _page = 1;
        _selectedClient = null;

        _tcs?.TrySetResult(result);

        NameBox.IsEnabled = true;
        CountryBox.IsEnabled = true;
        CityBox.IsEnabled = true;
        PhoneBox.IsEnabled = true;
        PhoneBox2.IsEnabled = true;
        UniqueNumberBox.IsEnabled = true;
     
    }

    private void Notify(string title, string message, NotificationType type)
        => Host?.Notifications.Show(new Notification(title, message, type, TimeSpan.FromSeconds(8)));

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter anywhere inside the visible dialog saves, and the key is marked handled.
        if (e.Key == Key.Enter && IsVisible)
        {
            OnSaveClick(this, new Avalonia.Interactivity.RoutedEventArgs());
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// Fetches the saved slip, turns it into PDF data, asks for a printer and prints two copies; it
    /// reports problems as notifications and never throws.
    /// </summary>
    private async Task PrintAsync(POSWindow window, IDialogHost host, long id)
    {
        try
        {
            var session = host.Session;
            var url = session.IsEmployee
                ? $"api/payslips/employee/{id}"
                : $"api/payslips/{id}";

            var response = await session.FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url)
            );
            if (!response.IsSuccessStatusCode)
            {
                Logger.Error($"{(int)response.StatusCode} GET {url}");
                Notify("Gabim", "Nuk mund të ngarkoheshin detajet për printim.", NotificationType.Error);
                return;
            }
            var detail = await response.Content.ReadFromJsonAsync<PaySlipDto>();

            if (detail == null)
            {
                Notify("Gabim", "Nuk mund të ngarkoheshin detajet për printim.", NotificationType.Error);
                return;
            }

            // The total is the sum of the stored product prices returned by the server, not the
            // cart.
            var slip = new PaySlipListItemDto
            {
                Id = detail.Id,
                ClientName = detail.Client.Name,
                UnitName = detail.UnitName,
                OrderDate = detail.OrderDate,
                ExpectedFinishDate = detail.ExpectedFinishDate,
                Total = detail.Products.Sum(p => p.Price),
                Deposit = detail.Deposit,
            };

            var data = new PaySlipPdfData
            {
                Slip = slip,
                Products = detail.Products,
                City = detail.Client.City ?? "",
                Address = detail.Address,
                Phone = string.Join(" / ",
                    new[] { detail.Client.PhoneNumber, detail.PhoneNumber2 }
                        .Where(p => !string.IsNullOrWhiteSpace(p))),
                Deposit = detail.Deposit,
                BusinessName = session.IsEmployee
                    ? session.EmployeeSession?.BusinessName ?? ""
                    : session.Session?.BusinessName ?? "",
                Description = detail.Description,
            };

            // The PDF is generated on the thread pool, off the UI thread.
            var pdfBytes = await Task.Run(() =>
                new PaySlipPdfDocument(data, null).GeneratePdf()
            );

            var printer = await window.PrinterDialog.ShowAsync();
            // Cancelling the printer choice only skips printing; the slip is already stored.
            if (printer == null)
            {
                Notify("Info", "Printimi u anulua. Fletëpagesa u ruajt.", NotificationType.Information);
                return;
            }

            // A non-null return is an error message to show.
            var error = await PrinterService.PrintPdfAsync(printer, pdfBytes, copies: 2);
            if (error != null)
                Notify("Gabim", error, NotificationType.Error);
        }
        catch (HttpRequestException)
        {
            Notify("Gabim", "Nuk ka lidhje me internetin.", NotificationType.Error);
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            Notify("Gabim", "Printimi dështoi.", NotificationType.Error);
        }
    }
}
