/*
 * Drives a paged, filtered history of cash movements for one screen. The constructor decides
 * between owner and manager mode, then starts loading the lookup lists and the first page without
 * waiting for them. The filter properties are read by BuildUrl, and LoadAsync sends that URL
 * through the session's authenticated fetch. A successful response replaces Rows and the totals; a
 * failed one maps the server's error code to a message. Page and TotalCount feed TotalPages and
 * the prev/next commands, whose availability is refreshed after every load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http.Json;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.ViewModels;

public partial class CashHistoryViewModel : ObservableObject
{
    private readonly SessionService _session;
    private readonly LookupService _lookup;
    /// <summary>
    /// Complete employee list, kept so a unit change can rebuild Employees without another request.
    /// </summary>
    private List<Employee> _allEmployees = new();

    public bool IsOwner { get; }
    public ObservableCollection<Unit> Units { get; } = new();
    public ObservableCollection<Employee> Employees { get; } = new();
    public ObservableCollection<CashMovementRowDto> Rows { get; } = new();
    public IReadOnlyList<MovementTypeOption> MovementTypes { get; } = new[]
    {
        new MovementTypeOption("Të gjitha", null),
        new MovementTypeOption("Hapje", CashMovementType.Opening),
        new MovementTypeOption("Depozitë", CashMovementType.Deposit),
        new MovementTypeOption("Tërheqje", CashMovementType.Withdrawal),
        new MovementTypeOption("Shitje", CashMovementType.Sale),
        new MovementTypeOption("Mbyllje", CashMovementType.Closing),
    };

    [ObservableProperty]
    private DateTimeOffset? _from;

    [ObservableProperty]
    private DateTimeOffset? _to;

    [ObservableProperty]
    private Unit? _selectedUnit;

    [ObservableProperty]
    private Employee? _selectedEmployee;

    [ObservableProperty]
    private MovementTypeOption? _selectedType;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages), nameof(PageText))]
    private int _page = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages), nameof(PageText))]
    private int _totalCount;

    [ObservableProperty]
    private decimal _totalDeposits;

    [ObservableProperty]
    private decimal _totalWithdrawals;

    [ObservableProperty]
    private decimal _totalCashSales;

    [ObservableProperty]
    private bool _loading;

    [ObservableProperty]
    private string? _error;

    /// <summary>
    /// Example: 120 rows over pages of 50 gives 2.4, rounded up to 3; zero rows gives 0, lifted to
    /// 1 by Math.Max so PageText never reads "0".
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
    public string PageText => $"Faqja {Page} nga {TotalPages}";

    private const int PageSize = 50;

    public CashHistoryViewModel(SessionService session, LookupService lookups)
    {
        _session = session;
        _lookup = lookups;
        // Owner mode covers any non-employee session and FinanceClerk employees; it chooses the
        // owner endpoint and enables the unit filter.
        IsOwner = !session.IsEmployee || (session.EmployeeSession is { Type: EmployeeType.FinanceClerk });
        SelectedType = MovementTypes[0];
        // The constructor does not wait, so Units, Employees and Rows fill in only after both
        // loads finish.
        _ = InitializeAsync();
    }

    public async Task InitializeAsync()
    {
        await LoadLookupsAsync();
        await LoadAsync(resetPage: true);
    }

    private async Task LoadLookupsAsync()
    {
        try
        {
            var employeesTask = _lookup.GetAllEmployeesAsync();
            // Outside owner mode no unit request is made, and Units ends up empty.
            var unitsTask = IsOwner ? _lookup.GetAllUnitsAsync() : Task.FromResult(new List<Unit>());

            // Both requests run at once; awaiting employeesTask afterwards only reads the finished
            // result.
            await Task.WhenAll(employeesTask, unitsTask);
            _allEmployees = await employeesTask;

            Units.Clear();
            foreach (var u in await unitsTask) Units.Add(u);

            Employees.Clear();
            foreach (var e in _allEmployees) Employees.Add(e);
        }
        catch (HttpRequestException) { Error = "Nuk u lidh me serverin."; }
        catch (Exception ex) { Logger.Error(ex.Message); }
    }

    /// <summary>
    /// Narrows Employees to the chosen unit, or shows all when it is null, and clears the employee
    /// so a selection from another unit is not sent as a filter.
    /// </summary>
    partial void OnSelectedUnitChanged(Unit? value)
    {
        Employees.Clear();
        foreach (var e in _allEmployees.Where(e => value == null || e.UnitId == value.Id))
            Employees.Add(e);
        SelectedEmployee = null;
    }

    [RelayCommand]
    private Task Generate() => LoadAsync(resetPage: true);

    [RelayCommand]
    private async Task Reset()
    {
        SelectedUnit = null;
        SelectedEmployee = null;
        SelectedType = MovementTypes[0];
        From = To = null;
        Rows.Clear();
        Page = 1;
        TotalCount = 0;
        TotalDeposits = TotalWithdrawals = TotalCashSales = 0;
        // Reset changes Page and TotalCount without calling LoadAsync, so the commands must be
        // told to re-check CanExecute here.
        PrevPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanGoPrev))]
    private async Task PrevPage()
    {
        // Page is changed before loading, and resetPage false keeps that value for BuildUrl.
        Page -= 1;
        await LoadAsync(resetPage: false);
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextPage()
    {
        Page += 1;
        await LoadAsync(resetPage: false);
    }

    private bool CanGoPrev() => Page > 1 && !Loading;
    private bool CanGoNext() => Page < TotalPages && !Loading;

    private async Task LoadAsync(bool resetPage)
    {
        // Overlapping loads are dropped rather than queued; a Generate issued mid-load does
        // nothing.
        if (Loading) return;
        if (resetPage) Page = 1;

        Loading = true;
        Error = null;

        try
        {
            var url = BuildUrl();
            var resp = await _session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url));
            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read as text with surrounding quotes trimmed, so a JSON string
                // code matches the cases below; unknown codes fall to the generic message.
                var code = (await resp.Content.ReadAsStringAsync()).Trim('"');
                Error = code switch
                {
                    "invalid-date-range" => "Data 'Nga' nuk mund të jetë pas datës 'Deri'.",
                    "manager-has-no-unit" => "Menagjeri nuk ka njësi të caktuar.",
                    _ => "Nuk u ngarkua historiku.",
                };
                return;
            }

            var dto = await resp.Content.ReadFromJsonAsync<CashHistoryDto>();
            // A null body returns early, leaving the previous rows and totals on screen.
            if (dto is null) return;

            // Rows are replaced only after a successful parse, so failures keep the last page
            // visible.
            Rows.Clear();
            foreach (var r in dto.Rows) Rows.Add(r);
            TotalCount = dto.TotalCount;
            TotalDeposits = dto.TotalDeposits;
            TotalWithdrawals = dto.TotalWithdrawals;
            TotalCashSales = dto.TotalCashSales;
        }
        catch (HttpRequestException) { Error = "Nuk u lidh me serverin."; }
        finally
        {
            Loading = false;
            // CanGoPrev and CanGoNext depend on Loading and TotalPages, both just changed.
            PrevPageCommand.NotifyCanExecuteChanged();
            NextPageCommand.NotifyCanExecuteChanged();
        }
    }

    private string BuildUrl()
    {
        // Example: page 3 with the Deposit type gives "page=3&pageSize=50&type=" plus the enum's
        // integer; other filters are appended only when set.
        var parts = new List<string> { $"page={Page}", $"pageSize={PageSize}" };

        if (From.HasValue)
            parts.Add($"from={From.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
        if (To.HasValue)
            parts.Add($"to={To.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
        if (SelectedEmployee != null)
            parts.Add($"employeeId={SelectedEmployee.Id}");
        // The first option has a null Value, so choosing it sends no type filter.
        if (SelectedType?.Value is { } type)
            parts.Add($"type={(int)type}");
        // The unit filter is sent only in owner mode, even if a unit was somehow selected.
        if (IsOwner && SelectedUnit != null)
            parts.Add($"unitId={SelectedUnit.Id}");

        var endpoint = IsOwner ? "history/owner" : "history/manager";
        return $"api/cash-registers/{endpoint}?" + string.Join("&", parts);
    }
}
