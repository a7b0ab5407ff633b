/*
 * Drives a point-of-sale screen that has three invoice slots, each with its own cart, chosen
 * client and export flag. Switching slots points Cart and SelectedClient at that slot's stored
 * values. Products enter the active cart either from a debounced, paged server search or from a
 * direct code lookup, and AddOrIncrementLine merges repeated products by id. Change handlers keep
 * Total current and clear a slot's export flag whenever its cart changes. CompleteBillAsync
 * spreads any invoice discount over the lines, posts the bill and clears only the slot that was
 * billed, while clients and bills load page by page through Session.FetchWithAuthAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;
using SpreadSheetColumns = SyreLia.Constants.SpreadSheetColumns;

namespace SyreLia.ViewModels;

public partial class POSViewModel : ObservableObject
{
    /// <summary>
    /// Session.IsEmployee chooses between the employee and owner API routes in every request method
    /// below, and FetchWithAuthAsync sends each of those requests.
    /// </summary>
    public readonly SessionService Session;
    
    /// <summary>
    /// Assigned from outside. Every Show call uses ?. so, while no manager is attached,
    /// notifications are skipped and the surrounding logic still runs.
    /// </summary>
    public Avalonia.Controls.Notifications.WindowNotificationManager? NotificationManager { get; set; }


    /// <summary>
    /// True when any of the three slot carts holds a line, whichever slot is active.
    /// </summary>
    public bool HasOpenInvoices => _invoiceCarts.Any(cart => cart.Count > 0);

    /// <summary>
    /// Index 0..2 into _invoiceCarts, _invoiceClients and _invoiceExported. Changing it raises the
    /// export properties because IsCartExported reads _invoiceExported at this index.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInvoice1Active), nameof(IsInvoice2Active), nameof(IsInvoice3Active),
        nameof(IsCartExported), nameof(CanExportCart))]
    public partial int ActiveInvoiceIndex { get; set; } = 0;

    /// <summary>
    /// Exactly one of these three is true while the index stays in 0..2.
    /// </summary>
    public bool IsInvoice1Active => ActiveInvoiceIndex == 0;
    public bool IsInvoice2Active => ActiveInvoiceIndex == 1;
    public bool IsInvoice3Active => ActiveInvoiceIndex == 2;


    /// <summary>
    /// Set by SelectInvoice: "list" turns it on and any slot key turns it off.
    /// </summary>
    [ObservableProperty]
    public partial bool IsListView { get; set; } = false;

    /// <summary>
    /// An empty name means no employee is identified. It is filled from the session in the
    /// constructor or by LoginEmployeeAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmployeeLoggedIn), nameof(LoggedInEmployeeDisplay))]
    public partial string LoggedInEmployee { get; set; } = string.Empty;

    /// <summary>
    /// Falls back to a fixed label while no employee name is set.
    /// </summary>
    public string LoggedInEmployeeDisplay => !string.IsNullOrWhiteSpace(LoggedInEmployee) ? LoggedInEmployee : "Pronari";

    // Session-scoped employee identity. Set together with LoggedInEmployee at login and in the
    // constructor for an employee session. EmployeeId is the DB primary key; UnitId is the slot the
    // employee currently works in.
    private long? _employeeId;
    private long? _unitId;

    /// <summary>
    /// CompleteBillAsync sends both values in its payload, and _unitId takes precedence over the
    /// unitId argument there.
    /// </summary>
    public long? EmployeeId => _employeeId;
    public long? UnitId => _unitId;

    // True when the session is not an employee session and no unit has been set yet.
    public bool NeedsUnitSelection => !Session.IsEmployee && _unitId == null;

    public long? LastSelectedUnitId { get; set; }

    /// <summary>
    /// Returns the lookup service's task directly, without awaiting it here.
    /// </summary>
    public Task<List<Unit>> LoadUnitsAsync() => _lookupService.GetAllUnitsAsync();

    /// <summary>
    /// Checks only the name. RequireEmployeeLogin relies on it, and _employeeId can still be null
    /// when this is true.
    /// </summary>
    public bool IsEmployeeLoggedIn => !string.IsNullOrWhiteSpace(LoggedInEmployee);

    // True only for a login-identified session employee (Type == Regular).
    public bool IsSessionEmployee =>
        Session.IsEmployee && Session.EmployeeSession?.Type == EmployeeType.Regular;

    /// <summary>
    /// Owner sessions leave the identity fields null until LoginEmployeeAsync succeeds. Employee
    /// sessions get them here.
    /// </summary>
    public POSViewModel(SessionService session, UpdateService updateService, LookupService lookupService)
    {
        Session = session;
        _updateService = updateService;
        _lookupService = lookupService;

        // An employee session pre-fills name, id and unit from the session, so IsEmployeeLoggedIn
        // is true from the start.
        if (Session.IsEmployee && Session.EmployeeSession != null)
        {
            LoggedInEmployee = Session.EmployeeSession.Username;
            _employeeId = Session.EmployeeSession.Id;
            _unitId = Session.EmployeeSession.UnitId;
        }

        // Three independent carts. The slot keys in SelectInvoice and the three-element
        // _invoiceExported array assume exactly this count.
        _invoiceCarts = new[]
        {
            new ObservableCollection<POSCartLine>(),
            new ObservableCollection<POSCartLine>(),
            new ObservableCollection<POSCartLine>()
        };
        // Every slot starts with the shared walk-in client, whose Id 0 CompleteBillAsync sends as
        // a null ClientId.
        _invoiceClients = new[] { WalkInClient, WalkInClient, WalkInClient };

        // Tracking is attached before any line can be added, so every later add or edit raises
        // Total and clears that slot's export flag.
        for (var i = 0; i < _invoiceCarts.Length; i++)
            AttachCartTracking(_invoiceCarts[i], i);

        // Cart is the same collection object as the active slot's array entry, so changes made
        // through Cart change that slot.
        Cart = _invoiceCarts[0];
        // The walk-in entry comes first, so it can be chosen before any server page arrives.
        Clients = new ObservableCollection<ClientDto>(new List<ClientDto> { WalkInClient });
        SelectedClient = _invoiceClients[0];
        // Setting these runs the date change hooks, and each hook starts a bills reload. The first
        // call sets BillsLoading before its await, so the second is queued as a pending reset.
        BillFromDate = DateTime.Today;
        BillToDate = DateTime.Today;
        ProductSearchResults = new ObservableCollection<POSProductSearchItem>();

        // Fire-and-forget load of the first clients page. Failures are caught inside and shown as
        // notifications.
        _ = LoadClientsAsync();
    }

    // Returns (true, "") on success, (false, message) on a business failure the login popup shows.
    public async Task<(bool Success, string Message)> LoginEmployeeAsync(string username, string password)
    {
        // Blank input is rejected locally without a request. The username is trimmed, but the
        // password is sent as typed.
        if (string.IsNullOrWhiteSpace(username)) return (false, "Shkruani përdoruesin");
        if (string.IsNullOrWhiteSpace(password)) return (false, "Shkruani fjalëkalimin");

        try
        {
            // FetchWithAuthAsync takes a factory instead of a message, so it can build a new
            // request each time it sends; an HttpRequestMessage cannot be sent twice.
            var response = await Session.FetchWithAuthAsync(() => new HttpRequestMessage(
                HttpMethod.Post, "api/employees/login")
            {
                Content = JsonContent.Create(new { username = username.Trim(), password })
            });

            if (response.IsSuccessStatusCode)
            {
                // Success responses are read as an Employee. A null body makes body! throw, and
                // the general catch then returns the generic failure message.
                var body = await response.Content.ReadFromJsonAsync<Employee>();

                // update UI + session-scoped employee identity for subsequent sale calls
                LoggedInEmployee = username.Trim();
                _employeeId = body!.Id;
                _unitId = body.UnitId;

                return (true, string.Empty);
            }

            // The failure body is a bare code, possibly JSON-quoted, so quotes are trimmed before
            // matching. For example "\"user-not-found\"" becomes user-not-found and selects the
            // first message.
            var raw = await response.Content.ReadAsStringAsync();
            return raw.Trim('"') switch
            {
                "user-not-found"   => (false, "Punonjësi nuk u gjet."),
                "invalid-password" => (false, "Fjalëkalimi është i gabuar."),
                _                  => (false, "Identifikimi i punonjësit dështoi.")
            };
        }
        catch (HttpRequestException)
        {
            // HttpRequestException gets its own connection message. Any other exception is logged
            // and answered with a generic message.
            return (false, "Nuk ka lidhje me internetin.");
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            return (false, "Diçka shkoi gabim.");
        }
    }

    // Required for add/remove to raise Total change notification
    private void AttachCartTracking(ObservableCollection<POSCartLine> cart, int invoiceIndex)
    {
        // The handler captures invoiceIndex, so a change to any slot, active or not, resets that
        // slot's own export flag. Lines subscribe on add and unsubscribe on remove, which lets
        // quantity and price edits raise Total.
        cart.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (POSCartLine line in e.NewItems)
                    line.PropertyChanged += OnCartLinePropertyChanged;

            if (e.OldItems != null)
                foreach (POSCartLine line in e.OldItems)
                    line.PropertyChanged -= OnCartLinePropertyChanged;

            // Any add or remove counts as a change, so a cart that was exported must be exported
            // again before it is marked as exported.
            SetExported(invoiceIndex, false);
            // Raised even when the changed slot is not active, although Total reads only the
            // active Cart.
            OnPropertyChanged(nameof(Total));
        };
    }

    private void OnCartLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four line properties matter. Selection or error-text changes on a line do
        // nothing here.
        if (e.PropertyName is "Quantity" or "Price" or "DiscountPercent" or "LineTotal")
        {
            OnPropertyChanged(nameof(Total));

            if (sender is POSCartLine line)
            {
                // A line does not store its slot, so the owner is found by scanning the three
                // carts. The result is -1 once the line is no longer in any cart.
                int index = Array.FindIndex(_invoiceCarts, cart => cart.Contains(line));
                if (index >= 0) SetExported(index, false);
            }
        }
    }

    [RelayCommand]
    private void SelectInvoice(string key)
    {
        // "list" shows the bills view and loads the first page only when no bills are loaded yet.
        // The active slot stays as it was.
        if (key == "list")
        {
            IsListView = true;
            if (Bills.Count == 0) LoadBillsAsync(reset: true);
            return;
        }

        IsListView = false;

        // Unknown keys fall back to slot 0, so for example "4" selects the first invoice.
        int newIndex = key switch
        {
            "1" => 0,
            "2" => 1,
            "3" => 2,
            _   => 0
        };

        // Reselecting the current slot keeps its keypad buffer and error text.
        if (newIndex == ActiveInvoiceIndex) return;

        // SelectedClient holds only the active slot's client, so the outgoing choice is saved
        // before Cart and SelectedClient switch.
        _invoiceClients[ActiveInvoiceIndex] = SelectedClient;

        // The index changes first so that IsCartExported and CanExportCart are raised for the new
        // slot.
        ActiveInvoiceIndex = newIndex;
        Cart = _invoiceCarts[newIndex];
        SelectedClient = _invoiceClients[newIndex];
        KeypadBuffer = string.Empty;
        Error = string.Empty;
        // Assigning Cart does not raise Total on its own, so it is raised here.
        OnPropertyChanged(nameof(Total));
    }

    public async Task LoadClientsAsync()
    {
        // Overlapping page loads are dropped rather than queued, and once the last page has been
        // seen no further calls go out.
        if (_clientsLoading || !_hasMoreClients) return;

        _clientsLoading = true;

        try
        {
            // Pages are 1-based. Employee sessions use their own route.
            var clientsUrl = Session.IsEmployee
                ? $"api/clients/employee?page={_clientsPage}"
                : $"api/clients?page={_clientsPage}";

            var response = await Session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, clientsUrl));

            // _clientsPage is not advanced on failure, so the next call requests the same page
            // again.
            if (!response.IsSuccessStatusCode)
            {
                NotificationManager?.Show(new Notification
                {
                    Title = "Deshtim",
                    Message = "Deshtoi ngarkimi i klienteve",
                    Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(10)
                });

                var rawText = await response.Content.ReadAsStringAsync();
                Logger.HttpError(HttpMethod.Get.ToString(), clientsUrl, response.StatusCode.ToString(), rawText);
                return;
            }

            var clients = await response.Content.ReadFromJsonAsync<List<ClientDto>>();

            // A null or empty page ends paging for the lifetime of this view model.
            if (clients == null || clients.Count == 0)
            {
                _hasMoreClients = false;
                return;
            }

            // Clients are appended after the walk-in entry with no check for duplicate ids.
            foreach (var client in clients)
                Clients.Add(client);

            _clientsPage++;
            // A page shorter than PageSize is treated as the last page.
            if (clients.Count < PageSize)
                _hasMoreClients = false;
        }
        catch (Exception ex)
        {
            NotificationManager?.Show(new Notification
            {
                Title = "Deshtim",
                Message = "Deshtoi ngarkimi i klienteve",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(10)
            });
            Logger.Error(ex.Message);
        }
        finally
        {
            // Runs on every path, including early returns and exceptions, so a later call is never
            // blocked.
            _clientsLoading = false;
        }
    }

    /// <summary>
    /// Code typed for AddByCodeAsync. It is cleared only after a product is added.
    /// </summary>
    [ObservableProperty]
    public partial string CodeInput { get; set; } = string.Empty;

    /// <summary>
    /// Characters collected by KeypadPress until ENTER applies them as a quantity.
    /// </summary>
    [ObservableProperty]
    public partial string KeypadBuffer { get; set; } = string.Empty;

    /// <summary>
    /// One inline message shared by search, code lookup, keypad and checkout. Each of these actions
    /// clears or overwrites it.
    /// </summary>
    [ObservableProperty]
    public partial string Error { get; set; } = string.Empty;

    /// <summary>
    /// Always one of the _invoiceCarts entries. Any other collection would have no tracking, and
    /// Total would not be raised for its changes.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<POSCartLine> Cart { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<ClientDto> Clients { get; set; }

    /// <summary>
    /// Copied into _invoiceClients only when switching slots, not on every change.
    /// </summary>
    [ObservableProperty]
    public partial ClientDto? SelectedClient { get; set; }

    /// <summary>
    /// Makes a second CompleteBillAsync return false while one request is out.
    /// </summary>
    [ObservableProperty]
    public partial bool IsCheckingOut { get; set; }

    /// <summary>
    /// Sum of the active cart's line totals, rounded to 2 decimals. For example, lines of 3.333 and
    /// 1.111 give 4.444, shown as 4.44.
    /// </summary>
    public double Total => Math.Round(Cart.Sum(c => c.LineTotal), 2);

    private readonly ObservableCollection<POSCartLine>[] _invoiceCarts;
    private readonly ClientDto[] _invoiceClients;
    private bool _clientsLoading;
    /// <summary>
    /// Next clients page to request. It advances only after a non-empty page.
    /// </summary>
    private int _clientsPage = 1;
    private bool _hasMoreClients = true;

    /// <summary>
    /// One shared instance with Id 0. CompleteBillAsync treats Id 0 as no client.
    /// </summary>
    private static readonly ClientDto WalkInClient = new() { Id = 0, Name = "Klient Rastesor" };

    // product search
    [ObservableProperty]
    public partial string ProductSearchText { get; set; } = string.Empty;

    /// <summary>
    /// Starts as null! and is assigned in the constructor. Searches clear and refill this same
    /// collection.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<POSProductSearchItem> ProductSearchResults { get; set; } = null!;

    [ObservableProperty]
    public partial bool IsProductSearchLoading { get; set; }

    [ObservableProperty]
    public partial bool IsProductSearchEmpty { get; set; }

    /// <summary>
    /// Opens after each successful search page and closes when the text goes blank or a product is
    /// picked.
    /// </summary>
    [ObservableProperty]
    public partial bool IsProductSearchOpen { get; set; }

    [ObservableProperty]
    public partial bool BillsLoading { get; set; }

    /// <summary>
    /// Replaced by a new collection on reset and appended to for later pages.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<BillListItemDto> Bills { get; set; } = new();

    [ObservableProperty]
    public partial string BillSearch { get; set; } = string.Empty;

    /// <summary>
    /// Running sum of the bills loaded so far, not of every bill matching the filters.
    /// </summary>
    [ObservableProperty]
    public partial double BillsTotal { get; set; }

    /// <summary>
    /// Cancelled and replaced on every keystroke, so only the last pause in typing starts a search.
    /// </summary>
    private CancellationTokenSource? _productSearchCts;
    private CancellationTokenSource? _billSearchDebounceCts;
    private const int PageSize = 50;
    private int _billsPage = 1;
    private bool _hasMoreBills = true;
    /// <summary>
    /// Set when a reset is requested during a load. The finally block of LoadBillsAsync then runs
    /// one reset.
    /// </summary>
    private bool _billsResetPending;
    /// <summary>
    /// Bumped by each new query or clear. Results whose captured version differs from the current
    /// one are dropped.
    /// </summary>
    private int _searchVersion;
    private int _searchPage = 1;
    private bool _searchHasMore = true;
    /// <summary>
    /// Trimmed query captured at reset, so load-more pages keep using it even if the box text
    /// changes afterwards.
    /// </summary>
    private string _activeQuery = string.Empty;
    private readonly UpdateService _updateService;
    private readonly LookupService _lookupService;

    [ObservableProperty]
    public partial UpdateDialogViewModel? UpdateDialog { get; set; }

    /// <summary>
    /// LoadBillsAsync compares against these exact option strings. The first option matches no case
    /// and adds no filter.
    /// </summary>
    [ObservableProperty]
    public partial string BillExportFilter { get; set; } = "Të gjitha";

    [ObservableProperty]
    public partial DateTimeOffset? BillFromDate { get; set; }

    [ObservableProperty]
    public partial DateTimeOffset? BillToDate { get; set; }

    public ObservableCollection<string> BillExportFilterOptions { get; } = new()
    {
        "Të gjitha",
        "Të eksportuara",
        "Të pa eksportuara"
    };

    // Debounced server-side search — typed text sends a request after a short pause.
    partial void OnProductSearchTextChanged(string value)
    {
        // Any pending debounce is cancelled first, so a blank box cannot be followed by a stale
        // search.
        _productSearchCts?.Cancel();

        if (string.IsNullOrWhiteSpace(value))
        {
            // Bumping the version makes any search already in flight drop its results.
            _searchVersion++;
            ProductSearchResults.Clear();
            IsProductSearchOpen = false;
            IsProductSearchLoading = false;
            IsProductSearchEmpty = false;
            return;
        }

        // Starts a new 250 ms wait tied to this token.
        _productSearchCts = new CancellationTokenSource();
        _ = DebouncedSearchAsync(_productSearchCts.Token);
    }

    // Typing into the bills search box reloads the list — debounced like the product search.
    partial void OnBillSearchChanged(string value)
    {
        // No blank check here, so clearing the box also reloads and shows unfiltered bills.
        _billSearchDebounceCts?.Cancel();
        _billSearchDebounceCts = new CancellationTokenSource();
        _ = DebounceReloadBillsAsync(_billSearchDebounceCts.Token);
    }

    /// <summary>
    /// Filter and date changes reload at once, without debounce.
    /// </summary>
    partial void OnBillExportFilterChanged(string value)
        => LoadBillsAsync(reset: true);

    partial void OnBillFromDateChanged(DateTimeOffset? value)
        => LoadBillsAsync(reset: true);

    partial void OnBillToDateChanged(DateTimeOffset? value)
        => LoadBillsAsync(reset: true);

    private async Task DebounceReloadBillsAsync(CancellationToken token)
    {
        try
        {
            // A 400 ms pause. A newer keystroke cancels the token, and Task.Delay then throws
            // TaskCanceledException, ending this attempt.
            await Task.Delay(400, token);
            await LoadBillsAsync(reset: true);
        }
        catch (TaskCanceledException)
        {
            return;
        }
    }

    public async Task LoadBillsAsync(bool reset = false)
    {
        // A load already in progress wins. A reset asked for meanwhile, such as a filter change,
        // is queued and runs once that load ends.
        if (BillsLoading) { _billsResetPending |= reset; return; }

        // A reset starts again from page 1 with a fresh collection and zero total, so old rows
        // disappear at once.
        if (reset)
        {
            _billsPage = 1;
            _hasMoreBills = true;
            Bills = new ObservableCollection<BillListItemDto>();
            BillsTotal = 0;
        }

        // After a short or empty page, calls without reset do nothing until a reset.
        if (!_hasMoreBills) return;

        BillsLoading = true;

        try
        {
            // The query is built from parts, and only the search text is escaped. Page 2 with
            // search "ab c" and the exported filter gives page=2&search=ab%20c&exported=true.
            var query = new List<string> { $"page={_billsPage}" };
            if (!string.IsNullOrWhiteSpace(BillSearch))
                query.Add("search=" + Uri.EscapeDataString(BillSearch));

            switch (BillExportFilter)
            {
                case "Të eksportuara":
                    query.Add("exported=true");
                    break;
                case "Të pa eksportuara":
                    query.Add("exported=false");
                    break;
            }

            // Each bound is sent as a date only, because the yyyy-MM-dd format drops time and
            // offset.
            if (BillFromDate is { } from)
                query.Add($"from={from:yyyy-MM-dd}");
            if (BillToDate is { } to)
                query.Add($"to={to:yyyy-MM-dd}");

            var url = (Session.IsEmployee ? "api/sales/employee/bills?" : "api/sales/bills?") + string.Join("&", query);
            var response = await Session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url));

            // Failures are logged without a notification. The page counter stays, so the next call
            // asks for the same page.
            if (!response.IsSuccessStatusCode)
            {
                var rawText = await response.Content.ReadAsStringAsync();
                Logger.HttpError(HttpMethod.Get.ToString(), url, response.StatusCode.ToString(), rawText);
                return;
            }

            var body = await response.Content.ReadFromJsonAsync<BillsResponse>();

            if (body == null || body.Bills.Count == 0)
            {
                _hasMoreBills = false;
                return;
            }

            foreach (var bill in body.Bills)
                Bills.Add(bill);

            // Adds only this page's totals and rounds the running sum to 2 decimals each time.
            BillsTotal = Math.Round(BillsTotal + body.Bills.Sum(b => b.Total), 2);

            _billsPage++;
            if (body.Bills.Count < PageSize)
                _hasMoreBills = false;
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
        }
        finally
        {
            // BillsLoading is cleared before the queued reset starts, so that reset runs instead
            // of being queued again.
            BillsLoading = false;
            if (_billsResetPending) { _billsResetPending = false; _ = LoadBillsAsync(reset: true); }
        }
    }

    [RelayCommand]
    private async Task RefreshBillsAsync()
    {
        await LoadBillsAsync(reset: true);
    }

    // Shows a warning and refuses when no employee is logged in.
    public bool RequireEmployeeLogin()
    {
        if (IsEmployeeLoggedIn)
            return true;

        // The warning appears only when a NotificationManager is attached, but false is returned
        // either way.
        NotificationManager?.Show(new Notification
        {
            Title = "Identifikimi kërkohet",
            Message = "Ju lutem identifikohuni si punonjës para se të përdorni këtë veprim.",
            Type = NotificationType.Warning,
            Expiration = TimeSpan.FromSeconds(5)
        });

        return false;
    }

    private async Task DebouncedSearchAsync(CancellationToken token)
    {
        try
        {
            // A 250 ms pause. The catch handles OperationCanceledException, which also covers the
            // TaskCanceledException from Task.Delay.
            await Task.Delay(250, token);
            await RunSearchAsync(reset: true);
        }
        catch (OperationCanceledException)
        {
            // superseded by a newer keystroke
        }
    }

    public Task LoadMoreSearchResultsAsync()
    {
        // With no results shown, no further page is requested.
        if (ProductSearchResults.Count == 0)
            return Task.CompletedTask;

        return RunSearchAsync(reset: false);
    }

    private async Task RunSearchAsync(bool reset)
    {
        // A reset starts a new version at page 1 from the current box text. Later pages reuse
        // _activeQuery.
        if (reset)
        {
            _searchVersion++;
            _searchPage = 1;
            _searchHasMore = true;
            _activeQuery = ProductSearchText.Trim();
        }
        else
        {
            // A load-more request is dropped while a page is loading or after the last page.
            // Resets always continue.
            if (IsProductSearchLoading || !_searchHasMore) return;
        }

        // Whitespace-only text trims to empty, so no request is sent.
        if (_activeQuery.Length == 0) return;

        // The captured version lets each point after an await tell whether a newer search or a
        // clear has happened since.
        var version = _searchVersion;
        var url = (Session.IsEmployee
            ? $"api/products/employee/pos-search?query={Uri.EscapeDataString(_activeQuery)}&page={_searchPage}"
            : $"api/products/pos-search?query={Uri.EscapeDataString(_activeQuery)}&page={_searchPage}");

        IsProductSearchLoading = true;

        try
        {
            var response = await Session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url));

            // Checked here and again after the body is read, because both awaits leave time for a
            // keystroke to bump the version.
            if (version != _searchVersion)
                return;

            if (!response.IsSuccessStatusCode)
            {
                Error = "Kërkimi dështoi";
                var raw = await response.Content.ReadAsStringAsync();
                Logger.HttpError(HttpMethod.Get.ToString(), url, response.StatusCode.ToString(), raw);
                return;
            }

            var found = await response.Content.ReadFromJsonAsync<List<ProductDto>>() ?? new List<ProductDto>();

            if (version != _searchVersion)
                return;

            // A reset page replaces the list; a load-more page appends to it.
            if (reset)
                ProductSearchResults.Clear();

            foreach (var item in found)
                ProductSearchResults.Add(CreateSearchItem(item));

            // A full page of PageSize (50) results means more may follow. A shorter page
            // ends paging for this query.
            _searchHasMore = found.Count >= PageSize;
            // The page advances only after a successful read.
            _searchPage++;

            // Looks at everything shown, so an empty load-more page after earlier results still
            // leaves this false.
            IsProductSearchEmpty = ProductSearchResults.Count == 0;
            IsProductSearchOpen = true;
        }
        catch (HttpRequestException)
        {
            if (version == _searchVersion)
                Error = "Nuk ka lidhje me internetin";
        }
        catch (Exception ex)
        {
            if (version == _searchVersion)
                Error = "Diqka shkoi gabim.";
            Logger.Error(ex.Message);
        }
        finally
        {
            // Only the current search clears the loading flag. A stale search leaves it for the
            // newer one.
            if (version == _searchVersion)
                IsProductSearchLoading = false;
        }
    }

    /// <summary>
    /// False only for login-identified regular employees.
    /// </summary>
    public bool CanDeleteBills => !IsSessionEmployee;

    /// <summary>
    /// Changes only the local list. The total drops by the bill's amount only when the bill was
    /// actually in it.
    /// </summary>
    public void RemoveBill(BillListItemDto bill)
    {
        if (Bills.Remove(bill))
            BillsTotal = Math.Round(BillsTotal - bill.Total, 2);
    }

    private static POSProductSearchItem CreateSearchItem(ProductDto product)
    {
        // Fields come from the string-keyed Data dictionary. Missing text becomes an empty string
        // and missing numbers become 0.
        var data = product.Data;

        return new POSProductSearchItem
        {
            Id = product.Id,
            Product = product,
            Barcode = GetString(data, "Barkodi") ?? string.Empty,
            Code = GetString(data, "Kodi")
                   ?? GetString(data, "Barkodi")
                   ?? string.Empty,
            Name = GetString(data, "Emri") ?? string.Empty,
            Unit = GetString(data, "Njesia") ?? string.Empty,
            Price = GetDouble(data, "Cmimi Shitjes"),
            MaxQuantity = GetDouble(data, "Sasia"),
            Vat = GetVat(data, SpreadSheetColumns.VAT),
            UnitStock = product.UnitStock
        };
    }

    /// <summary>
    /// A missing key and a null value both return null, so callers can chain ?? fallbacks, as Code
    /// does with the barcode.
    /// </summary>
    private static string? GetString(Dictionary<string, object> data, string key)
    {
        return data.TryGetValue(key, out var value) ? value?.ToString() : null;
    }

    /// <summary>
    /// Tries each key in order and returns the first value that parses. Returns 0 when none do.
    /// </summary>
    private static double GetDouble(Dictionary<string, object> data, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!data.TryGetValue(key, out var value))
                continue;

            // System.Text.Json leaves values as JsonElement. Numbers are read directly, and
            // strings are parsed with the invariant culture, so "12.5" gives 12.5.
            if (value is System.Text.Json.JsonElement je)
            {
                if (je.ValueKind == System.Text.Json.JsonValueKind.Number && je.TryGetDouble(out var d))
                    return d;
                if (je.ValueKind == System.Text.Json.JsonValueKind.String
                    && double.TryParse(je.GetString(), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var ds))
                    return ds;
            }

            // Other values are parsed from ToString. NumberStyles.Any also accepts group
            // separators, so "1,200" gives 1200.
            if (double.TryParse(value?.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                return parsed;
        }

        return 0;
    }

    // Maps the product's VAT label to its TVSH percentage.
    private static readonly Dictionary<string, double> VatRates = new(StringComparer.OrdinalIgnoreCase)
    {
        ["18%"] = 18,
        ["8%"] = 8,
        ["0%"] = 0,
        ["Perjashtuar"] = 0,
        ["Biznes pa numer TVSH-je"] = 0
    };

    /// <summary>
    /// The label is trimmed and matched case-insensitively. Missing or unknown labels give 0, the
    /// same as the exempt labels.
    /// </summary>
    private static double GetVat(Dictionary<string, object> data, string key)
    {
        var raw = GetString(data, key)?.Trim();
        return raw != null && VatRates.TryGetValue(raw, out var vat) ? vat : 0;
    }

    [RelayCommand]
    private void SelectSearchProduct(POSProductSearchItem item)
    {
        // Setting ProductSearchText to empty afterwards also runs its change hook, which bumps the
        // search version and closes the results.
        AddOrIncrementLine(item.Id, item.Barcode, item.Code, item.Name, item.Unit,
            item.Price, item.MaxQuantity, item.Vat);

        ProductSearchText = string.Empty;
        ProductSearchResults.Clear();
        IsProductSearchOpen = false;
        Error = string.Empty;
        OnPropertyChanged(nameof(Total));
    }

    [RelayCommand]
    public async Task AddByCodeAsync()
    {
        // The trimmed input is used both in the URL and as the cart line's Code, whereas search
        // picks use the product's own code field.
        var code = CodeInput.Trim();
        if (string.IsNullOrWhiteSpace(code)) return;

        Error = string.Empty;

        try
        {
            var productUrl = Session.IsEmployee
                ? $"api/products/employee/{Uri.EscapeDataString(code)}"
                : $"api/products/{Uri.EscapeDataString(code)}";

            var response = await Session.FetchWithAuthAsync(() => new HttpRequestMessage(
                HttpMethod.Get, productUrl));
            // Only 404 gets the not-found message here. Other statuses go straight on to reading
            // the body as a product.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                Error = "Produkti nuk u gjet";
                return;
            }

            var product = await response.Content.ReadFromJsonAsync<ProductDto>();
            if (product == null)
            {
                Error = "Produkti nuk u gjet";
                return;
            }

            // Reads the text fields inline, defaulting to "" when a key or value is missing.
            var barcode = product.Data.TryGetValue("Barkodi", out var b)
                ? b?.ToString() ?? ""
                : "";
            var name = product.Data.TryGetValue("Emri", out var n)
                ? n?.ToString() ?? ""
                : "";
            var unit = product.Data.TryGetValue("Njesia", out var u)
                ? u?.ToString() ?? ""
                : "";
            var price = GetDouble(product.Data, "Cmimi Shitjes");
            var maxQuantity = GetDouble(product.Data, "Sasia");
            var vat = GetVat(product.Data, SpreadSheetColumns.VAT);

            AddOrIncrementLine(product.Id, barcode, code, name, unit, price, maxQuantity, vat);
            OnPropertyChanged(nameof(Total));
            // Cleared only on success, so a failed code stays in the box to be corrected.
            CodeInput = string.Empty;
        }
        catch (HttpRequestException)
        {
            Error = "Nuk ka lidhje me internetin";
        }
        catch (Exception ex)
        {
            Error = "Diqka shkoi gabim.";
            Logger.Error(ex.Message);
        }
    }

    [RelayCommand]
    private async Task RemoveLine(POSCartLine line)
    {
        // Session employees must pass the reset-code confirmation before a line is removed.
        // Everyone else passes straight through.
        if (!await RequireResetCodeAsync()) return;
        Cart.Remove(line);
        OnPropertyChanged(nameof(Total));
    }

    [RelayCommand]
    private void KeypadPress(string key)
    {
        // Control words act on the buffer or the selection, and any other key is appended. For
        // example "1", ".", "5" and then ENTER sets quantity 1.5.
        switch (key)
        {
            case "CLEAR":
                KeypadBuffer = string.Empty;
                break;
            case "BACK":
                if (KeypadBuffer.Length > 0)
                    KeypadBuffer = KeypadBuffer[..^1];
                break;
            case "ENTER":
                ApplyKeypadQuantity();
                break;
            case "UP":
                SelectAdjacent(-1);
                break;
            case "DOWN":
                SelectAdjacent(+1);
                break;
            default:
                KeypadBuffer += key;
                break;
        }
    }

    private void ApplyKeypadQuantity()
    {
        if (string.IsNullOrWhiteSpace(KeypadBuffer))
            return;

        // Invariant parsing accepts only '.' as the decimal point, so "1,5" fails. Zero, negative
        // or unparsable input clears the buffer and sets Error.
        if (!double.TryParse(KeypadBuffer, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
        {
            Error = "Sasi jo valide";
            KeypadBuffer = string.Empty;
            return;
        }

        // The selected line is the target, or else the last line. With an empty cart the buffer is
        // simply cleared.
        var target = Cart.FirstOrDefault(c => c.IsSelected) ?? Cart.LastOrDefault();
        if (target != null)
        {
            target.QuantityError = string.Empty;
            target.Quantity = quantity;
            Error = string.Empty;
        }

        KeypadBuffer = string.Empty;
    }

    private void SelectAdjacent(int direction)
    {
        if (Cart.Count == 0) return;

        // With no line selected, both UP and DOWN select the first line.
        var currentIndex = Cart.ToList().FindIndex(c => c.IsSelected);

        foreach (var item in Cart)
            item.IsSelected = false;

        // Clamp keeps the selection at the ends. DOWN on the last of 3 lines stays at index 2.
        var newIndex = currentIndex == -1
            ? 0
            : Math.Clamp(currentIndex + direction, 0, Cart.Count - 1);

        Cart[newIndex].IsSelected = true;
    }

    [RelayCommand]
    private async Task CancelInvoice()
    {
        // Employee sessions need an identified employee. An empty cart skips the reset-code
        // prompt.
        if (Session.IsEmployee && !RequireEmployeeLogin()) return;
        var hadItems = Cart.Count > 0;
        if (hadItems && !await RequireResetCodeAsync()) return;

        // Clearing fires the tracking handler, which resets this slot's export flag.
        Cart.Clear();
        KeypadBuffer = string.Empty;
        SelectedClient = WalkInClient;
        Error = string.Empty;
        OnPropertyChanged(nameof(Total));
    }

    public async Task<bool> CompleteBillAsync(PaymentType paymentType, decimal invoiceDiscount = 0,
        double? cashAmount = null, double? cardAmount = null, long? unitId = null)
    {
        // Stock is held per slot. An owner's bill lands in the manually selected unit
        // (unitId); an employee's bill always lands in their assigned slot.
        if (Session.IsEmployee && !RequireEmployeeLogin()) return false;

        // Checks run in order: employee login, empty cart, checkout already running, then combined
        // amounts.
        if (Cart.Count == 0)
        {
            Error = "Shporta është bosh";
            return false;
        }

        if (IsCheckingOut) return false;
        // Combined payments need both amounts. Other payment types send null for both.
        if (paymentType == PaymentType.Combined && (cashAmount == null || cardAmount == null))
        {
            Error = "Shumat e pagesës së kombinuar mungojnë.";
            return false;
        }

        // Set before any await, so a second call during the request returns false.
        IsCheckingOut = true;
        Error = string.Empty;
        // The slot being billed; the user may switch to another one while the request is out.
        var billedIndex = ActiveInvoiceIndex;

        var billUrl = Session.IsEmployee ? "api/sales/employee/bills" : "api/sales/bills";

        try
        {
            // The walk-in Id 0 becomes a null ClientId. Every line carries the same payment type
            // together with the price and discount from BuildBillLines.
            var payload = new
            {
                ClientId = SelectedClient?.Id == 0 ? null : SelectedClient?.Id,
                EmployeeId = _employeeId,
                UnitId = _unitId ?? unitId,
                // True once the cart was exported to the spreadsheet.
                Exported = IsCartExported,
                CashAmount = paymentType == PaymentType.Combined ? (decimal?)cashAmount : null,
                CardAmount = paymentType == PaymentType.Combined ? (decimal?)cardAmount : null,
                Lines = BuildBillLines(invoiceDiscount).Select(x => new
                {
                    Code = x.Line.Code,
                    Quantity = x.Line.Quantity,
                    PaymentType = paymentType,
                    EffectivePrice = x.Price,
                    EffectiveDiscount = x.Discount
                }).ToList()
            };

            var response = await Session.FetchWithAuthAsync(() => new HttpRequestMessage(
                    HttpMethod.Post, billUrl)
                { Content = JsonContent.Create(payload) });

            if (response.IsSuccessStatusCode)
            {
                NotificationManager?.Show(new Notification
                {
                    Title = "Sukses",
                    Message = "Fatura u përfundua me sukses.",
                    Type = NotificationType.Success,
                    Expiration = TimeSpan.FromSeconds(8)
                });

                // Only the billed slot's cart and client are cleared after success. Clearing the
                // cart also resets that slot's export flag through collection tracking.
                _invoiceCarts[billedIndex].Clear();
                _invoiceClients[billedIndex] = WalkInClient;
                // When the user has switched away, the walk-in client is restored from
                // _invoiceClients on the next switch back.
                if (billedIndex == ActiveInvoiceIndex) SelectedClient = WalkInClient;
                OnPropertyChanged(nameof(Total));
                return true;
            }

            // The error body is mapped to a message by ParseBillError and also logged raw.
            var raw = await response.Content.ReadAsStringAsync();

            NotificationManager?.Show(new Notification
            {
                Title = "Gabim",
                Message = ParseBillError(raw),
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(10)
            });

            Logger.HttpError(HttpMethod.Post.ToString(), billUrl, response.StatusCode.ToString(), raw);
            return false;
        }
        catch (HttpRequestException)
        {
            NotificationManager?.Show(new Notification
            {
                Title = "Gabim",
                Message = "Nuk ka lidhje me internetin",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
            return false;
        }
        catch (Exception ex)
        {
            NotificationManager?.Show(new Notification
            {
                Title = "Gabim",
                Message = "Diqka shkoi gabim me perfundimin e fatures.",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
            Logger.Error(ex.Message);
            return false;
        }
        finally
        {
            // Re-enables checkout on every path.
            IsCheckingOut = false;
        }
    }

    // Maps bill completion error codes sent by the backend to messages.
    private static string ParseBillError(string raw)
    {
        // The format is code or code:detail, possibly quoted. It splits only at the first colon,
        // so for "\"product-not-found:ABC\"" the code is product-not-found and the detail is ABC.
        var parts = raw.Split(':', 2);
        var code = parts[0].Trim('"');
        var detail = parts.Length > 1 ? parts[1].Trim('"') : null;

        // Codes that take a detail fall back to a plain message without it. Unknown codes get a
        // generic message.
        return code switch
        {
            "no-products" => "Shporta është bosh",
            "client-not-found" => "Klienti i zgjedhur nuk u gjet",
            "invalid-line" => "Njëra nga rreshtat e faturës është jo valide",
            "product-not-found" => detail != null ? $"Produkti \"{detail}\" nuk u gjet" : "Produkti nuk u gjet",
            "invalid-quantity" => detail != null ? $"Sasia për \"{detail}\" tejkalon gjendjen" : "Sasia tejkalon gjendjen",
            "server-quantity-error" => "Gabim në gjendjen e produktit",
            "invalid-quantity-step" => detail != null
                ? $"Sasia për \"{detail}\" nuk është e vlefshme për këtë njësi"
                : "Sasia nuk është e vlefshme për këtë njësi",
            "invalid-card-amount" => "Shuma me kartë nuk mund të jetë më e madhe se totali.",
            "insufficient-payment" => "Shumat e paguara nuk mbulojnë totalin e faturës.",
            "invalid-payment-amount" => "Shumat e pagesës nuk janë valide.",
            "unit-not-found" => "Njësia e zgjedhur nuk u gjet",
            "unit-required" => "Zgjidhni njësinë për këtë faturë",
            _ => "Diqka shkoi gabim gjatë përfundimit të faturës"
        };
    }
    
    //  Check for App Updates only

    private bool _startupUpdateCheckStarted;

    /// <summary>
    /// Supplied from outside. RequireResetCodeAsync awaits it for session employees.
    /// </summary>
    public Func<Task<bool>>? ConfirmResetCodeAsync { get; set; }

    private async Task<bool> RequireResetCodeAsync()
    {
        // Non-employee sessions pass. A session employee is refused when no confirmer has been
        // set.
        if (!IsSessionEmployee)
            return true;

        if (ConfirmResetCodeAsync == null)
            return false;

        return await ConfirmResetCodeAsync();
    }
    
    // Startup check, run once and only for session employees: shows the update dialog
    // when a newer version is available.
    public async Task CheckForStartupUpdateAsync()
    {
        // The flag is set before the employee check, so even a call for a non-employee uses up the
        // single check.
        if (_startupUpdateCheckStarted) return;
        _startupUpdateCheckStarted = true;
        if (!IsSessionEmployee) return;

        try
        {
            var update = await _updateService.CheckForUpdatesAsync();
            // A null result means no update is available, so no dialog is created.
            if (update == null) return;

            var dialog = new UpdateDialogViewModel(_updateService, update);
            // The handler unsubscribes before clearing UpdateDialog, so a closed dialog is not
            // kept attached to this view model.
            dialog.CloseRequested += OnUpdateDialogCloseRequested;
            UpdateDialog = dialog;
        }
        catch (Exception ex)
        {
            Logger.Error($"Startup update check failed: {ex}");
        }
    }

    private void OnUpdateDialogCloseRequested()
    {
        if (UpdateDialog != null)
            UpdateDialog.CloseRequested -= OnUpdateDialogCloseRequested;

        UpdateDialog = null;
    }
    
    /// <summary>
    /// Reads the active slot's flag. ActiveInvoiceIndex raises both properties on a switch, and
    /// SetExported raises them only for the active slot.
    /// </summary>
    public bool IsCartExported => _invoiceExported[ActiveInvoiceIndex];
    public bool CanExportCart => !IsCartExported;

    // Per slot flag so one exported invoice does not lock the others.
    private readonly bool[] _invoiceExported = new bool[3];

    private void SetExported(int invoiceIndex, bool value)
    {
        // Does nothing when the value is unchanged, so after the first edit further cart edits
        // raise no notifications.
        if (_invoiceExported[invoiceIndex] == value)
            return;

        _invoiceExported[invoiceIndex] = value;

        if (invoiceIndex == ActiveInvoiceIndex)
        {
            OnPropertyChanged(nameof(IsCartExported));
            OnPropertyChanged(nameof(CanExportCart));
        }
    }

    public void MarkCartExported()
    {
        // Any later change to this cart clears the flag again through the tracking handlers.
        SetExported(ActiveInvoiceIndex, true);
    }

    /// <summary>
    /// Spreads invoiceDiscount over lines in proportion to each line's net total, and the last line
    /// takes the remainder. For discount 10 on nets 30 and 70, the shares are 3 and 7, the
    /// effective nets 27 and 63, and with gross 30 the first line's percent is 10.
    /// </summary>
    private List<(POSCartLine Line, decimal Price, decimal Discount)> BuildBillLines(decimal invoiceDiscount)
    {
        var lines = new List<(POSCartLine Line, decimal Price, decimal Discount)>();
        // The subtotal is rounded to 2 decimals, while each share uses the unrounded line total.
        var netSubtotal = (decimal)Math.Round(Cart.Sum(c => c.LineTotal), 2);
        var discountRemaining = invoiceDiscount;

        for (var i = 0; i < Cart.Count; i++)
        {
            var line = Cart[i];
            var net = (decimal)line.LineTotal;
            var effectiveNet = net;

            if (invoiceDiscount > 0 && netSubtotal > 0)
            {
                // Only the last line uses discountRemaining, so rounding leftovers and amounts cut
                // by the cap end up there.
                var shareDiscount = i == Cart.Count - 1
                    ? discountRemaining
                    : Math.Round(invoiceDiscount * net / netSubtotal, 2);

                // The cap keeps a line's effective net from dropping below zero.
                shareDiscount = Math.Min(shareDiscount, net);
                discountRemaining -= shareDiscount;
                effectiveNet = net - shareDiscount;
            }

            var gross = (decimal)line.GrossLineTotal;
            // Without an invoice discount the line's own DiscountPercent is sent. The price here
            // is the whole line net total, not a unit price.
            var discount = invoiceDiscount > 0 && gross > 0
                ? (1 - effectiveNet / gross) * 100
                : line.DiscountPercent;

            lines.Add((line, effectiveNet, discount));
        }

        return lines;
    }

    private void AddOrIncrementLine(long productId,
        string barcode,
        string code,
        string name,
        string unit,
        double price,
        double maxQuantity,
        double vat)
    {
        // Selection moves to the affected line, so the keypad ENTER then sets its quantity.
        foreach (var item in Cart)
            item.IsSelected = false;

        // A product already in the cart gains 1 instead of adding a new line, so scanning it twice
        // gives one line with Quantity 2. QuantityText is kept in step by hand.
        var existing = Cart.FirstOrDefault(c => c.ProductId == productId);
        if (existing != null)
        {
            existing.Quantity += 1;
            existing.QuantityText = $"{existing.Quantity}";
            existing.IsSelected = true;
            return;
        }

        // New lines start at quantity 1 and selected. The Add fires the tracking handler, which
        // subscribes the line and clears the slot's export flag.
        Cart.Add(new POSCartLine
        {
            ProductId = productId,
            BarCode = barcode,
            Code = code,
            Name = name,
            Unit = unit,
            Price = price,
            MaxQuantity = maxQuantity,
            Vat = vat,
            Quantity = 1,
            IsSelected = true
        });
    }

}
