/*
 * Shows a paged, filterable list of sales bills fetched from the server, along with employee and
 * unit lists for the filter pickers. The constructor starts the lookup load and the first page
 * load without awaiting either. Each filter change calls Reload, which resets paging, clears the
 * list and fetches page one again. LoadAsync without reset appends the next page while more pages
 * remain. A generation counter shared by all loads lets an in-flight request see that it has been
 * superseded and drop its result; managers use a separate bills endpoint and get no unit filter.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.ViewModels
{
    public partial class BillsViewModel : ObservableObject
    {
        /// <summary>
        /// Used both as the requested page size and as the threshold: a response with fewer bills
        /// than this is treated as the last page.
        /// </summary>
        private const int BatchSize = 50;

        private readonly SessionService _session;
        private readonly LookupService _lookup;
        /// <summary>
        /// Starts true so the first load runs; it is cleared once a page comes back short or empty,
        /// and only a reset sets it again.
        /// </summary>
        private bool _hasMore = true;

        public ObservableCollection<BillListItemDto> Bills { get; } = [];
        public ObservableCollection<Employee> Employees { get; } = [];
        public ObservableCollection<Unit> Units { get; } = [];

        [ObservableProperty] private string error = string.Empty;
        [ObservableProperty] private int page = 1;

        /// <summary>
        /// Every filter change restarts from page one, unless ClearFilters has suppressed reloads.
        /// </summary>
        partial void OnSelectedEmployeeChanged(Employee? value) => Reload();
        partial void OnSelectedUnitChanged(Unit? value) => Reload();
        partial void OnExportFilterChanged(string value) => Reload();
        partial void OnFromDateChanged(DateTimeOffset? value) => Reload();
        partial void OnToDateChanged(DateTimeOffset? value) => Reload();

        [ObservableProperty] private string exportFilter = "Të gjitha";

        public ObservableCollection<string> ExportFilterOptions { get; } =
        [
            "Të gjitha",
            "Të eksportuara",
            "Të pa eksportuara",
        ];

        public SessionService Session => _session;

        public BillsViewModel(SessionService session, LookupService lookups)
        {
            _session = session;
            _lookup = lookups;
            // Set before the two loads start, because both the unit lookup and BuildUrl branch on
            // it.
            IsManager = session.IsEmployee && session.EmployeeSession?.Type == EmployeeType.Manager;
            _ = LoadLookupsAsync();
            _ = LoadAsync();
        }

        private async Task LoadLookupsAsync()
        {
            Employees.Clear();
            Units.Clear();
            try
            {
                var employeesTask = _lookup.GetAllEmployeesAsync();
                // Managers skip the unit request; a completed empty list lets WhenAll treat both
                // branches the same way.
                var unitsTask = IsManager
                    ? Task.FromResult(new List<Unit>())
                    : _lookup.GetAllUnitsAsync();
                await Task.WhenAll(employeesTask, unitsTask);

                foreach (var e in await employeesTask)
                    Employees.Add(e);
                foreach (var u in await unitsTask)
                    Units.Add(u);
            }
            catch (Exception ex)
            {
                // If either request fails, WhenAll throws before any items are added, so both
                // collections stay empty; the failure is only logged and never shown in Error.
                Logger.Error($"Lookup load failed: {ex.Message}");
            }
        }

        [ObservableProperty] private Employee? selectedEmployee;
        [ObservableProperty] private Unit? selectedUnit;
        [ObservableProperty] private bool loading;
        [ObservableProperty] private DateTimeOffset? fromDate;
        [ObservableProperty] private DateTimeOffset? toDate;

        [RelayCommand]
        public async Task Refresh() => await LoadAsync(reset: true);

        // Incremented on every reload so responses for requests that were
        // invalidated by a concurrent filter change can be recognised and ignored.
        private int _generation;

        // Guards OnXChanged callbacks during programmatic clears to avoid
        // a cascade of redundant API calls.
        private bool _suppressReload;

        [RelayCommand]
        public async Task LoadAsync(bool reset = false)
        {
            if (reset)
            {
                // Bumping the generation marks any request still in flight as stale. Loading is
                // forced to false so that request cannot block this reset, and its finally block
                // will then leave Loading alone.
                _generation++;
                Page    = 1;
                _hasMore = true;
                Bills.Clear();
                Loading = false;
            }
            else if (Loading)
            {
                return;
            }

            // A non-reset call after the last page returns here without sending a request.
            if (!_hasMore) return;

            int gen = _generation;
            Loading = true;
            Error   = string.Empty;

            try
            {
                string url = BuildUrl();
                var response = await _session.FetchWithAuthAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url));

                // Checked after each await because a reset may have run meanwhile and cleared
                // Bills; appending the old results would mix bills from different filters.
                if (gen != _generation) return;

                if (!response.IsSuccessStatusCode)
                {
                    Error = "Nuk mund të ngarkoheshin faturat.";
                    return;
                }

                var data = await response.Content.ReadFromJsonAsync<BillsResponse>();

                if (gen != _generation) return;

                if (data is null || data.Bills.Count == 0)
                {
                    _hasMore = false;
                    return;
                }

                foreach (var bill in data.Bills)
                    Bills.Add(bill);

                // Example: 50 bills returned keeps paging on and moves Page to 2, while 37 bills
                // ends paging.
                _hasMore = data.Bills.Count >= BatchSize;
                Page++;
            }
            catch (HttpRequestException)
            {
                // Network failures get their own message; any other exception falls through to the
                // general message below.
                if (gen == _generation) Error = "Nuk ka lidhje me internetin.";
            }
            catch
            {
                if (gen == _generation) Error = "Diçka shkoi gabim.";
            }
            finally
            {
                if (gen == _generation) Loading = false;
            }
        }

        private void Reload()
        {
            if (!_suppressReload)
                _ = LoadAsync(reset: true);
        }

        [RelayCommand]
        private void ClearFilters()
        {
            // Suppress intermediate reloads triggered by each individual property
            // change; a single reload fires after all four are cleared.
            _suppressReload  = true;
            FromDate         = null;
            ToDate           = null;
            SelectedEmployee = null;
            SelectedUnit     = null;
            // ExportFilter is not touched here, so its current choice survives a clear.
            _suppressReload  = false;
            Reload();
        }

        private string BuildUrl()
        {
            var query = new List<string>
            {
                $"page={Page}",
                $"pageSize={BatchSize}",
            };

            // Dates are sent as invariant year-month-day, dropping the time and offset.
            if (FromDate is { } from)
                query.Add("from=" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (ToDate is { } to)
                query.Add("to=" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            if (SelectedEmployee is not null)
                query.Add($"employeeId={SelectedEmployee.Id}");

            if (!IsManager && SelectedUnit is not null)
                query.Add($"unitId={SelectedUnit.Id}");

            // The first option, like any unmatched value, adds no exported parameter.
            if (ExportFilter == "Të eksportuara")
                query.Add("exported=true");
            else if (ExportFilter == "Të pa eksportuara")
                query.Add("exported=false");

            string resource = IsManager ? "manager/bills" : "bills";
            // Example: for a non-manager on Page 2 with only an employee selected, this gives
            // api/sales/bills?page=2&pageSize=50&employeeId= followed by that employee's Id.
            return $"api/sales/{resource}?{string.Join("&", query)}";
        }
        [ObservableProperty] private bool isManager;
    }
}
