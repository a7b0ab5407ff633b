/*
 * Backs the movements list screen: it pages movement records from the API in batches into
 * Movements, and reloads from page one whenever a filter changes. Each filter property's change
 * callback calls ReloadFromFilter, except the search text, which first goes through a 300 ms
 * debounce. LoadAsync keeps _page, _hasMore and _loadCts across calls, so a reset cancels the
 * request in flight, and a request for the next page runs only when nothing is loading. Managers
 * use a separate endpoint and get no unit list or unit filters. ExportMovement fetches one
 * movement's export data, hands it to SpreadSheetExporter and reports the result through window
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SyreLia.ViewModels;

public partial class MovementsViewModel : ObservableObject
{
    /// <summary>
    /// A batch of this size or larger means the server may have another page; LoadAsync sets
    /// _hasMore from it.
    /// </summary>
    private const int BatchSize = 50;
    private const int SearchDebounceMs = 300;
    /// <summary>
    /// One shared instance, which ClearFilters restores; its null Value means no exported parameter
    /// is sent.
    /// </summary>
    private static readonly ExportOption AllExports = new("Të gjitha", null);

    private readonly MainWindow _mainWindow;
    private readonly SessionService _session;
    private readonly LookupService _lookup;

    public ObservableCollection<MovementListItemDto> Movements { get; } = new();
    public ObservableCollection<Employee> Employees { get; } = new();
    public ObservableCollection<Unit> Units { get; } = new();
    public ObservableCollection<ExportOption> ExportOptions { get; } = new();

    [ObservableProperty]
    private string? _searchQuery = "";

    [ObservableProperty]
    private ExportOption _selectedExport = AllExports;

    [ObservableProperty]
    private DateTimeOffset? _fromDate;

    [ObservableProperty]
    private DateTimeOffset? _toDate;

    [ObservableProperty]
    private Employee? _selectedEmployee;

    [ObservableProperty]
    private Unit? _selectedFromUnit;

    [ObservableProperty]
    private Unit? _selectedToUnit;

    [ObservableProperty] private bool _loading;
    [ObservableProperty] private string? _error = "";
    [ObservableProperty] private bool _isManager;

    /// <summary>
    /// Token source of the newest LoadAsync call; its finally block compares against this to tell
    /// whether a newer request has replaced it.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _searchCts;
    private bool _hasMore = true;
    /// <summary>
    /// Next page to request; it only advances after a batch is added, so a failed page is requested
    /// again on the next call.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Set while ClearFilters resets several properties so their change callbacks don't each start
    /// a reload.
    /// </summary>
    private bool _suppressReload;

    public SessionService Session => _session;

    public MovementsViewModel(SessionService session, LookupService lookup, MainWindow mainWindow)
    {
        _session = session;
        _lookup = lookup;
        _mainWindow = mainWindow;

        IsManager = session.IsEmployee && session.EmployeeSession?.Type == EmployeeType.Manager;

        ExportOptions.Add(AllExports);
        ExportOptions.Add(new ExportOption("Të eksportuara", true));
        ExportOptions.Add(new ExportOption("Të pa eksportuara", false));

        // Neither call is awaited; both loads catch their errors inside and log them or report
        // them through Error.
        _ = LoadLookupsAsync();
        _ = LoadAsync(reset: true);
    }

    private async Task LoadLookupsAsync()
    {
        try
        {
            Employees.Clear();
            Units.Clear();

            var employeesTask = _lookup.GetAllEmployeesAsync();
            // Managers get no unit filters, so their unit list stays empty instead of being
            // fetched.
            var unitsTask = IsManager
                ? Task.FromResult(new List<Unit>())
                : _lookup.GetAllUnitsAsync();

            // If either call fails, WhenAll throws before anything is added, so both lists stay
            // empty and the error is only logged.
            await Task.WhenAll(employeesTask, unitsTask);

            foreach (var e in await employeesTask) Employees.Add(e);
            foreach (var u in await unitsTask) Units.Add(u);
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
        }
    }

    [RelayCommand]
    private async Task Refresh() => await LoadAsync(reset: true);

    public async Task LoadAsync(bool reset = false)
    {
        // A reset cancels the request in flight and starts over from page one; a plain call is
        // skipped while a load is running or after a short final batch.
        if (reset)
        {
            _loadCts?.Cancel();
            _page = 1;
            _hasMore = true;
            Movements.Clear();
        }
        else if (Loading || !_hasMore)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _loadCts = cts;
        var ct = cts.Token;
        // The page number is copied before any await so that _page is later set from the page
        // actually requested.
        var page = _page;
        var url = BuildUrl(page);

        Loading = true;
        Error = "";

        try
        {
            var response = await _session.FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url),
                ct);

            if (!response.IsSuccessStatusCode)
            {
                Error = "Nuk mund të ngarkoheshin lëvizjet.";
                return;
            }

            var batch = await response.Content.ReadFromJsonAsync<List<MovementListItemDto>>(ct) ?? [];
            // Keeps a request that a reset has replaced from appending its batch to the freshly
            // cleared list.
            ct.ThrowIfCancellationRequested();

            foreach (var item in batch) Movements.Add(item);
            // Example: a batch of 50 items keeps paging on, while a batch of 37 marks this as the
            // last page.
            _hasMore = batch.Count >= BatchSize;
            _page = page + 1;
        }
        catch (OperationCanceledException) { }
        catch (HttpRequestException)
        {
            // A cancelled request shows no error because a newer request has taken over.
            if (!ct.IsCancellationRequested)
                Error = "Nuk ka lidhje me internetin.";
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            if (!ct.IsCancellationRequested)
                Error = "Diçka shkoi gabim.";
        }
        finally
        {
            // Only reset loading indicator if this is still the latest request.
            if (ReferenceEquals(_loadCts, cts))
                Loading = false;
        }
    }

    /// <summary>
    /// Shared by every filter callback and by the search debounce; it always restarts from page
    /// one.
    /// </summary>
    private void ReloadFromFilter()
    {
        if (_suppressReload) return;
        _ = LoadAsync(reset: true);
    }

    /// <summary>
    /// Each call cancels the previous delay, so only the last keystroke within 300 ms triggers a
    /// reload.
    /// </summary>
    private async Task DebounceSearchAsync()
    {
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(SearchDebounceMs, cts.Token);
            ReloadFromFilter();
        }
        catch (OperationCanceledException) { }
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Stops a pending search delay so that it can't fire a second reload after the single one
        // below.
        _searchCts?.Cancel();
        _suppressReload = true;
        try
        {
            SearchQuery = string.Empty;
            SelectedExport = AllExports;
            FromDate = null;
            ToDate = null;
            SelectedEmployee = null;
            SelectedFromUnit = null;
            SelectedToUnit = null;
        }
        finally
        {
            _suppressReload = false;
        }
        // One reload covers all the cleared filters.
        _ = LoadAsync(reset: true);
    }

    /// <summary>
    /// Example: page 2, employee 7, exported true and query " a b " give
    /// api/movements?page=2&amp;employeeId=7&amp;exported=true&amp;query=a%20b; dates use the
    /// invariant yyyy-MM-dd form.
    /// </summary>
    private string BuildUrl(int page)
    {
        var pars = new List<string> { $"page={page}" };
        if (FromDate is { } from)
            pars.Add("from=" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (ToDate is { } to)
            pars.Add("to=" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (SelectedEmployee is { } employee)
            pars.Add($"employeeId={employee.Id}");
        if (SelectedExport.Value is { } exported)
            pars.Add("exported=" + exported.ToString().ToLowerInvariant());
        // Trimmed, so text made only of whitespace sends no query parameter.
        var keyword = SearchQuery?.Trim();
        if (!string.IsNullOrEmpty(keyword))
            pars.Add("query=" + Uri.EscapeDataString(keyword));

        // Unit filters are only sent for employees.
        if (!IsManager)
        {
            if (SelectedFromUnit is { } fromUnit)
                pars.Add($"fromUnitId={fromUnit.Id}");
            if (SelectedToUnit is { } toUnit)
                pars.Add($"toUnitId={toUnit.Id}");
        }

        var endpoint = IsManager ? "movements/manager" : "movements";
        return "api/" + endpoint + "?" + string.Join("&", pars);
    }

    [RelayCommand]
    private async Task ExportMovement(MovementListItemDto movement)
    {
        // A null parameter from the command binding is ignored.
        if (movement is null) return;
        Error = "";
        try
        {
            var endpoint = IsManager ? "movements/manager" : "movements";
            var url = $"api/{endpoint}/{movement.Id}/export-data";
            var response = await _session.FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Post, url));

            if (!response.IsSuccessStatusCode)
            {
                Error = "Nuk mund të merreshin të dhënat e lëvizjes.";
                return;
            }

            var model = await response.Content.ReadFromJsonAsync<MovementExportResponse>();

            // The list item is flagged as exported once the data call succeeds, before the
            // spreadsheet is written.
            movement.Exported = true;

            // Whatever the exporter returns is shown in the success message.
            var saved = await SpreadSheetExporter.ExportMovementAsync(model!);
            _mainWindow.Notifications.Show(new Avalonia.Controls.Notifications.Notification
            {
                Title = "Sukses",
                Message = "Levizja u eksportua: " + saved,
                Type = Avalonia.Controls.Notifications.NotificationType.Success,
                Expiration = TimeSpan.FromSeconds(10)
            });
        }
        catch (HttpRequestException)
        {
            // Only network failures set the inline Error text; the other export failures show
            // notifications.
            Error = "Nuk ka lidhje me internetin.";
        }
        catch (InvalidOperationException ex) when (ex.Message == "Levizja nuk ka produkte")
        {
            // This exception is matched by its exact message text. Any other
            // InvalidOperationException goes to the general handler below.
            _mainWindow.Notifications.Show(new Avalonia.Controls.Notifications.Notification
            {
                Title = "Gabim",
                Message = "Levizja nuk ka produkte",
                Type = Avalonia.Controls.Notifications.NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(10)
            });
        }
        catch (FileNotFoundException ex) when (ex.Message.Contains("Template-i nuk u gjet"))
        {
            // The message only has to contain this text. Any other FileNotFoundException goes to
            // the general handler below.
            _mainWindow.Notifications.Show(new Avalonia.Controls.Notifications.Notification
            {
                Title = "Gabim",
                Message = ex.Message,
                Type = Avalonia.Controls.Notifications.NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(10)
            });
        }
        catch (Exception ex)
        {
            // Logs only the message text, then shows a general failure notification.
            Logger.Error(ex.Message);
            _mainWindow.Notifications.Show(new Avalonia.Controls.Notifications.Notification
            {
                Title = "Gabim",
                Message = "Diçka shkoi gabim gjatë eksportimit.",
                Type = Avalonia.Controls.Notifications.NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(10)
            });
        }
    }

    /// <summary>
    /// Search text waits for the debounce; ClearFilters sets it while reloads are suppressed, so
    /// clearing it adds no delayed reload.
    /// </summary>
    partial void OnSearchQueryChanged(string? value)
    {
        if (_suppressReload) return;
        _ = DebounceSearchAsync();
    }

    /// <summary>
    /// These filters reload at once, with no debounce.
    /// </summary>
    partial void OnSelectedExportChanged(ExportOption value) => ReloadFromFilter();
    partial void OnFromDateChanged(DateTimeOffset? value) => ReloadFromFilter();
    partial void OnToDateChanged(DateTimeOffset? value) => ReloadFromFilter();
    partial void OnSelectedEmployeeChanged(Employee? value) => ReloadFromFilter();
    partial void OnSelectedFromUnitChanged(Unit? value) => ReloadFromFilter();
    partial void OnSelectedToUnitChanged(Unit? value) => ReloadFromFilter();
}
