/*
 * Pages units from the server into a bindable list, 50 rows per request, with Page holding the
 * next page to fetch rather than the one shown. The constructor starts the first load without
 * awaiting it. Refresh, saving a new unit and editing one all set Page back to 1 and reload, which
 * replaces the list, while later pages are appended. Loading and Error carry request status to the
 * view, and success messages go through the main window's notification manager.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Constants;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.Views;

namespace SyreLia.ViewModels;

public partial class UnitsViewModel : ObservableObject
{
    /// <summary>
    /// Compared with each response's row count: a page shorter than this ends paging, so a full
    /// page of exactly 50 always allows one more request.
    /// </summary>
    const int PageSize = 50;
    readonly SessionService _session;
    readonly MainWindow _mainWindow;

    public UnitsViewModel(SessionService session, MainWindow mainWindow)
    {
        _session = session;
        _mainWindow = mainWindow;
        // The task is discarded; LoadAsync catches its own request failures and reports them
        // through Error.
        _ = LoadAsync();
    }

    [ObservableProperty] private ObservableCollection<UnitRowDisplay> units = new();
    [ObservableProperty] private bool loading;
    [ObservableProperty] private string error = string.Empty;
    /// <summary>
    /// Starts at 1; after page 1 returns rows it becomes 2, so it always points one past the last
    /// page added.
    /// </summary>
    [ObservableProperty] private uint page = 1;
    [ObservableProperty] private ObservableCollection<string> availableCities = new();

    public List<string> CountryOptions => Countries.AllowedCountries;

    /// <summary>
    /// Turns false once a short page arrives and then blocks every load except one for page 1.
    /// </summary>
    bool _hasMore = true;

    /// <summary>
    /// CreatedAt is converted to local time and formatted as two-digit day and month followed by
    /// the four-digit year.
    /// </summary>
    static UnitRowDisplay ToDisplay(Unit u) => new()
    {
        Id = u.Id,
        Name = u.Name,
        Country = u.Country,
        City = u.City,
        CreatedAt = u.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy")
    };

    [RelayCommand]
    public async Task Refresh()
    {
        Page = 1;
        await LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Calls that overlap a running load are dropped rather than queued; a refresh or save
        // that reset Page while a later page loaded reloads page 1 once that load ends.
        if (Loading) return;
        // Loading page 1 clears the end-of-data flag so a refresh can page again after the end was
        // reached.
        if (Page == 1)
        {
            _hasMore = true;
        }
        else if (!_hasMore)
        {
            return;
        }

        // Snapshot of the page being requested, compared with Page after the awaits to detect a
        // reset made by a refresh or save.
        var page = Page;
        Loading = true;
        Error = string.Empty;

        try
        {
            var res = await _session.FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Get, $"api/units?page={Page}"));

            if (!res.IsSuccessStatusCode)
            {
                Error = "Nuk mund të ngarkoheshin njësitë";
                return;
            }

            var items = await res.Content.ReadFromJsonAsync<List<Unit>>();
            // A null body leaves both the rows and Page unchanged; so does a Page reset meanwhile.
            if (items == null || Page != page) return;

            var display = items.ConvertAll(ToDisplay);

            if (Page == 1)
            {
                Units = new ObservableCollection<UnitRowDisplay>(display);
            }
            else
            {
                foreach (var n in display)
                {
                    Units.Add(n);
                }
            }

            // Example: 50 rows keep paging on and move Page from 1 to 2; 30 rows also advance Page
            // but stop paging.
            _hasMore = display.Count >= PageSize;
            // An empty page leaves Page unchanged, and since _hasMore is then false only a reset
            // to 1 loads again.
            if (display.Count > 0)
            {
                Page++;
            }
        }
        catch (HttpRequestException)
        {
            Error = "Nuk ka lidhje me internetin";
        }
        catch (Exception)
        {
            Error = "Diçka shkoi gabim!";
        }
        finally
        {
            Loading = false;
            // Loading is cleared first so the nested call passes the guard; page != 1 excludes a
            // first page that returned no rows, which leaves Page at 1.
            if (Page == 1 && page != 1) await LoadAsync();
        }
    }

    // ---------- Dialog ----------
    [RelayCommand]
    async Task ShowNewUnitForm()
    {
        var saved = await _mainWindow.UnitDialog.ShowAsync(null, _session);
        if (!saved) return;
        Notify("Sukses", "Njësia u ruajt me sukses", NotificationType.Success);
        
        // If a load is running, the guard drops this call and that load's finally reloads page 1
        // instead.
        Page = 1;
        await LoadAsync();
    }

    [RelayCommand]
    async Task EditUnit(UnitRowDisplay unit)
    {
        var saved = await _mainWindow.UnitDialog.ShowAsync(unit, _session);
        if (!saved) return;
        Notify("Sukses", "Njësia u ndryshua me sukses", NotificationType.Success);

        Page = 1;
        await LoadAsync();
    }

    void Notify(string title, string message, NotificationType type)
    {
        // Each notification expires after ten seconds.
        _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification
        {
            Title = title,
            Message = message,
            Type = type,
            Expiration = TimeSpan.FromSeconds(10)
        });
    }
}

public partial class UnitRowDisplay : ObservableObject
{
    [ObservableProperty] private long id;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string country = string.Empty;
    [ObservableProperty] private string city = string.Empty;
    [ObservableProperty] private string createdAt = string.Empty;
}
