/*
 * Backs a pay slip list screen: it pages slips from the API in batches of 50, filtered by date
 * range, employee, unit, status and a debounced search text, and offers delete, status change and
 * PDF export for each slip. Each filter change starts a reset load through ReloadFromFilter, which
 * cancels the previous load through _loadCts so that stale pages are dropped. Managers use the
 * "payslips/manager" endpoints and get neither a unit list nor a unit filter. Slip actions return
 * a message instead of throwing, and they remove the slip locally when the server answers 404.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;
using QuestPDF.Fluent;

namespace SyreLia.ViewModels;

public partial class PaySlipsViewModel : ObservableObject
{
    /// <summary>
    /// Sentinel option whose null Value means no status filter, so BuildUrl leaves status out; it
    /// is the initial selection and the one ClearFilters restores.
    /// </summary>
    private static readonly StatusOption AllStatuses = new("Të gjitha", null);

    /// <summary>
    /// Sent as pageSize and also used as the paging threshold: a page shorter than this ends
    /// paging.
    /// </summary>
    private const int BatchSize = 50;

    private readonly SessionService _session;
    private readonly LookupService _lookup;
    /// <summary>
    /// Token source of the newest load; a reset cancels it, and the finally block of LoadAsync
    /// compares against it.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Turns false after a short page, after which non-reset loads return at once.
    /// </summary>
    private bool _hasMore = true;
    /// <summary>
    /// Set while ClearFilters changes several filters, so their change handlers do not each start a
    /// load.
    /// </summary>
    private bool _suppressReload;
    /// <summary>
    /// One-based number of the next page to request.
    /// </summary>
    private int _page = 1;

    public ObservableCollection<PaySlipListItemDto> PaySlips { get; } = [];
    public ObservableCollection<Employee> Employees { get; } = [];
    public ObservableCollection<Unit> Units { get; } = [];
    public ObservableCollection<StatusOption> StatusOptions { get; } = [];

    [ObservableProperty] private Employee? _selectedEmployee;
    [ObservableProperty] private Unit? _selectedUnit;
    [ObservableProperty] private StatusOption _selectedStatus = AllStatuses;
    [ObservableProperty] private DateTimeOffset? _fromDate;
    [ObservableProperty] private DateTimeOffset? _toDate;

    private const int SearchDebounceMs = 300;
    private CancellationTokenSource? _searchCts;
    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private string _error = string.Empty;
    [ObservableProperty] private bool _isManager;

    public SessionService Session => _session;

    public PaySlipsViewModel(SessionService session, LookupService lookup)
    {
        _session = session;
        _lookup = lookup;
        // True only for an employee session of manager type; it picks the endpoints and skips
        // loading units.
        IsManager = session.IsEmployee && session.EmployeeSession?.Type == EmployeeType.Manager;
        StatusOptions.Add(AllStatuses);
        foreach (PaySlipStatus status in Enum.GetValues<PaySlipStatus>())
            StatusOptions.Add(new StatusOption(PaySlipStatusText.For(status), status));
        // Both calls run without being awaited, so the lookups and the first page load
        // concurrently.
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
            // Managers get an already completed empty list, and BuildUrl never sends a unit filter
            // for them.
            var unitsTask = IsManager
                ? Task.FromResult(new List<Unit>())
                : _lookup.GetAllUnitsAsync();
            // If either request fails, WhenAll throws before any adding, so neither collection is
            // filled and only the message is logged.
            await Task.WhenAll(employeesTask, unitsTask);

            foreach (var employee in await employeesTask) Employees.Add(employee);
            foreach (var unit in await unitsTask) Units.Add(unit);
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
        }
    }

    [RelayCommand]
    private async Task Refresh()
    {
        await LoadAsync(reset: true);
    }

    /// <summary>
    /// With reset it cancels any running load, clears the list and starts again at page 1, even
    /// while Loading is true. Without reset it appends the next page, and it does nothing while a
    /// load runs or after the last page.
    /// </summary>
    public async Task LoadAsync(bool reset = false)
    {
        if (reset)
        {
            _loadCts?.Cancel();
            _page = 1;
            _hasMore = true;
            PaySlips.Clear();
        }
        else if (Loading || !_hasMore)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _loadCts = cts;
        var ct = cts.Token;
        // The page number is captured so that _page advances from the page actually requested,
        // e.g. requesting page 3 sets it to 4.
        var page = _page;
        var url = BuildUrl(page);

        Loading = true;
        Error = string.Empty;
        try
        {
            var response = await _session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct);
            if (!response.IsSuccessStatusCode)
            {
                Error = "Nuk mund të ngarkoheshin fletëpagesat.";
                return;
            }
            var items = await response.Content.ReadFromJsonAsync<List<PaySlipListItemDto>>(ct) ?? [];
            // A reset during the read cancels this token, so this load's items are discarded
            // rather than appended to the freshly cleared list.
            ct.ThrowIfCancellationRequested();
            foreach (var item in items) PaySlips.Add(item);
            // For example, 50 items keep paging open and 37 close it; a final page of exactly 50
            // costs one more request that returns an empty list.
            _hasMore = items.Count >= BatchSize;
            _page = page + 1;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (HttpRequestException)
        {
            // A failure caused by a cancelled load shows no message, because a newer load has
            // taken over.
            if (!ct.IsCancellationRequested) Error = "Nuk ka lidhje me internetin.";
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            if (!ct.IsCancellationRequested) Error = "Diçka shkoi gabim.";
        }
        finally
        {
            // Only the newest load clears Loading; an older cancelled load that finishes after a
            // reset must not hide the newer load's indicator.
            if (ReferenceEquals(_loadCts, cts)) Loading = false;
        }
    }

    partial void OnSelectedEmployeeChanged(Employee? value) => ReloadFromFilter();
    partial void OnSelectedUnitChanged(Unit? value) => ReloadFromFilter();
    partial void OnSelectedStatusChanged(StatusOption value) => ReloadFromFilter();
    partial void OnFromDateChanged(DateTimeOffset? value) => ReloadFromFilter();
    partial void OnToDateChanged(DateTimeOffset? value) => ReloadFromFilter();
    /// <summary>
    /// Unlike the other filters, search text reloads only after a pause in typing.
    /// </summary>
    partial void OnSearchQueryChanged(string oldValue, string newValue)
    {
        if (_suppressReload) return;
        _ = DebounceSearchAsync();
    }

    private async Task DebounceSearchAsync()
    {
        // Each change cancels the pending delay, so only the last change within 300 ms reloads;
        // typing three letters quickly gives one load.
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(SearchDebounceMs, cts.Token);
            ReloadFromFilter();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ReloadFromFilter()
    {
        if (_suppressReload) return;
        _ = LoadAsync(reset: true);
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Without the flag, each of the six assignments that changes a value would start its own
        // reset load; the single load after the finally block replaces them.
        _suppressReload = true;
        try
        {
            FromDate = null;
            ToDate = null;
            SelectedEmployee = null;
            SelectedUnit = null;
            SelectedStatus = AllStatuses;
            SearchQuery = string.Empty;
        }
        finally
        {
            _suppressReload = false;
        }
        _ = LoadAsync(reset: true);
    }

    private string BuildUrl(int page)
    {
        // Page and pageSize are always sent, other parameters only when set; e.g. page 2 with
        // search " ana " gives "api/payslips?page=2&pageSize=50&query=ana".
        var parts = new List<string> { $"page={page}", $"pageSize={BatchSize}" };
        if (FromDate is { } from)
            parts.Add($"from={from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
        if (ToDate is { } to)
            parts.Add($"to={to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
        if (SelectedEmployee is { } employee)
            parts.Add($"employeeId={employee.Id}");
        // The enum value is interpolated as its member name.
        if (SelectedStatus.Value is { } status)
            parts.Add($"status={status}");

        var query = SearchQuery?.Trim();
        if (!string.IsNullOrEmpty(query))
            parts.Add($"query={Uri.EscapeDataString(query)}");

        // A unit selected earlier is ignored for managers.
        if (!IsManager && SelectedUnit is { } unit)
            parts.Add($"unitId={unit.Id}");

        var endpoint = IsManager ? "payslips/manager" : "payslips";
        return $"api/{endpoint}?{string.Join("&", parts)}";
    }

    // Returns null on success, an Albanian message on failure.
    public async Task<string?> DeletePaySlipAsync(PaySlipListItemDto slip)
    {
        // A 404 is treated as already deleted: the slip leaves the list but a message is still
        // returned.
        var url = IsManager ? $"api/payslips/manager/{slip.Id}" : $"api/payslips/{slip.Id}";
        try
        {
            var response = await _session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Delete, url));
            if (response.IsSuccessStatusCode)
            {
                PaySlips.Remove(slip);
                return null;
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                PaySlips.Remove(slip);
                return "Fletëpagesa nuk ekziston më.";
            }
            Logger.Error($"{(int)response.StatusCode} DELETE {url}");
            return "Fshirja e fletëpagesës dështoi.";
        }
        catch (HttpRequestException)
        {
            return "Nuk ka lidhje me internetin.";
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            return "Fshirja e fletëpagesës dështoi.";
        }
    }

    // Returns null on success, an Albanian message on failure.
    public async Task<string?> UpdateStatusAsync(PaySlipListItemDto slip, PaySlipStatus status)
    {
        var url = IsManager ? $"api/payslips/manager/{slip.Id}/status" : $"api/payslips/{slip.Id}/status";
        try
        {
            // A factory is passed instead of a ready request, and the JSON body is built inside it
            // each time it is called.
            var response = await _session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Patch, url)
            {
                Content = JsonContent.Create(new { status })
            });
            if (response.IsSuccessStatusCode)
            {
                // The status is changed on the existing list item instead of reloading the list.
                slip.Status = status;
                return null;
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                PaySlips.Remove(slip);
                return "Fletëpagesa nuk ekziston më.";
            }
            Logger.Error($"{(int)response.StatusCode} PATCH {url}");
            return "Ndryshimi i statusit dështoi.";
        }
        catch (HttpRequestException)
        {
            return "Nuk ka lidhje me internetin.";
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            return "Ndryshimi i statusit dështoi.";
        }
    }

    // Generates the pay slip PDF. Fetches the full record by id first.
    // Returns (null, message) on any failure, including when the record
    // no longer exists, and (bytes, null) on success.
    public async Task<(byte[]? Bytes, string? Error)> BuildPdfAsync(PaySlipListItemDto slip)
    {
        var url = IsManager ? $"api/payslips/manager/{slip.Id}" : $"api/payslips/{slip.Id}";
        try
        {
            var response = await _session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url));
            // A 404 is checked before the general failure case so that the vanished slip is
            // removed from the list.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                PaySlips.Remove(slip);
                return (null, "Fletëpagesa nuk ekziston më.");
            }
            if (!response.IsSuccessStatusCode)
            {
                Logger.Error($"{(int)response.StatusCode} GET {url}");
                return (null, "Nuk mund të ngarkoheshin detajet e fletëpagesës.");
            }
            var dto = await response.Content.ReadFromJsonAsync<PaySlipDto>();
            if (dto is null)
                return (null, "Nuk mund të ngarkoheshin detajet e fletëpagesës.");

            var data = new PaySlipPdfData
            {
                Slip = slip,
                Products = dto.Products,
                City = dto.Client?.City ?? "",
                Address = dto.Address,
                Phone = string.Join(" / ", new[] {dto.Client?.PhoneNumber, dto.PhoneNumber2}
                    .Where(p => !string.IsNullOrWhiteSpace(p))),
                Deposit = dto.Deposit,
                BusinessName = _session.IsEmployee ? (_session.EmployeeSession?.BusinessName ?? "") : (_session.Session?.BusinessName ?? ""),
                Description = dto.Description
            };
            // PDF rendering runs on the thread pool so the caller's thread stays free while it
            // runs.
            var bytes = await Task.Run(() => new PaySlipPdfDocument(data, null).GeneratePdf());
            return (bytes, null);
        }
        catch (HttpRequestException)
        {
            return (null, "Nuk ka lidhje me internetin.");
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            return (null, "Eksportimi në PDF dështoi.");
        }
    }
}
