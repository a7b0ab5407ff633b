/*
 * Drives the main window shell. It picks a navigation menu from the session's account type and
 * employee role, resolves the chosen module view from the service container, and exposes that view
 * with a title. The menu is rebuilt whenever the session changes, and each rebuild selects the
 * first entry. A startup update check can open an update dialog, which is cleared when the dialog
 * asks to close. Logout clears the module, ends the session, closes POS windows and swaps in the
 * login page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NetSparkleUpdater;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace SyreLia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Shared session state; its PropertyChanged events trigger menu rebuilds.
    /// </summary>
    public SessionService Session { get; }

    private readonly IServiceProvider _services;

    private readonly INavigation _nav;

    /// <summary>
    /// Replaced as a whole on each rebuild. The items are the same NavItem instances held in the
    /// static lists, so their IsExpanded and IsSelected flags carry over between rebuilds.
    /// </summary>
    [ObservableProperty] private ObservableCollection<NavItem> navItems = [];
    [ObservableProperty] private object? currentModule;
    [ObservableProperty] private string moduleTitle = string.Empty;

    /// <summary>
    /// Menu for Client accounts; the only other list with the POS child is the manager list.
    /// </summary>
    private static readonly List<NavItem> BusinessItems =
    [
        new("home", "Ballina"),
        new("products", "Artikujt"),
        new("sales", "Shitjet",
        [
            new NavItem("sales-list", "Lista e shitjeve"),
            new NavItem("pos", "POS")
        ]),
        new("bills", "Faturat"),
        new("clients", "Klientët"),
        new("units", "Njësitë"),
        new("employees", "Punonjësit"),
        new("reports", "Raportet"),
        new("cash-history", "Historiku i arkave"),
        new("reset-codes", "Zerot"),
        new("pay-slips", "Fletëpagesat"),
        new("movements", "Lëvizjet interne"),
        new("unit-quantities", "Sasitë e njësive"),
        new("analytics", "Statistikat")
    ];

    /// <summary>
    /// Same entries as the business list, but Sales has no POS child.
    /// </summary>
    private static readonly List<NavItem> ClerkItems =
    [
        new("home", "Ballina"),
        new("products", "Artikujt"),
        new("sales", "Shitjet",
        [
            new NavItem("sales-list", "Lista e shitjeve")
        ]),
        new("bills", "Faturat"),
        new("clients", "Klientët"),
        new("units", "Njësitë"),
        new("employees", "Punonjësit"),
        new("reports", "Raportet"),
        new("cash-history", "Historiku i arkave"),
        new("reset-codes", "Zerot"),
        new("pay-slips", "Fletëpagesat"),
        new("movements", "Lëvizjet interne"),
        new("unit-quantities", "Sasitë e njësive"),
        new("analytics", "Statistikat")
    ];

    /// <summary>
    /// Manager subset: no products, clients, units, reports, reset codes, unit quantities or
    /// analytics.
    /// </summary>
    private static readonly List<NavItem> ManagerItems =
    [
        new("home", "Ballina"),
        new("sales", "Shitjet",
        [
            new NavItem("sales-list", "Lista e shitjeve"),
            new NavItem("pos", "POS")
        ]),
        new("bills", "Faturat"),
        new("employees", "Punonjësit"),
        new("cash-history", "Historiku i arkave"),
        new("pay-slips", "Fletëpagesat"),
        new("movements", "Lëvizjet interne")
    ];

    /// <summary>
    /// Fallback menu for any authenticated session that is neither a Client account nor a Manager
    /// or FinanceClerk employee.
    /// </summary>
    private static readonly List<NavItem> AccountantItems =
    [
        new("home", "Ballina"),
        new("businesses", "Bizneset")
    ];

    public MainViewModel(SessionService session, IServiceProvider services, INavigation nav, UpdateService updateService)
    {
        Session = session;
        // Subscribes before the first build so later session changes also rebuild the menu; the
        // immediate build covers a session that is already authenticated.
        Session.PropertyChanged += OnSessionPropertyChanged;
        _services = services;
        _nav = nav;
        _updateService = updateService;
        BuildNavItems();
    }

    // ── Update dialog ─────────────────────────────────────────────────────────

    private readonly UpdateService _updateService;

    /// <summary>
    /// Non-null while an update dialog is shown; set back to null when that dialog raises
    /// CloseRequested.
    /// </summary>
    [ObservableProperty]
    private UpdateDialogViewModel? updateDialogVm;

    /// <summary>
    /// Silently checks for updates; shows the dialog if one is found.
    /// </summary>
    public async Task CheckForUpdatesOnStartupAsync()
    {
        var result = await _updateService.CheckForUpdatesAsync();
        // A null result means no update was found, so no dialog is created.
        if (result is null)
            return;

        var vm = new UpdateDialogViewModel(_updateService, result);
        vm.CloseRequested += () => UpdateDialogVm = null;
        UpdateDialogVm = vm;
    }

    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four session properties affect the menu; other changes are ignored.
        if (e.PropertyName is nameof(SessionService.Session)
                            or nameof(SessionService.EmployeeSession)
                            or nameof(SessionService.IsEmployee)
                            or nameof(SessionService.IsAuthenticated))
            BuildNavItems();
    }
    private void BuildNavItems()
    {
        // Without authentication the menu, module and title are all cleared.
        if (!Session.IsAuthenticated)
        {
            NavItems = [];
            CurrentModule = null;
            ModuleTitle = string.Empty;
            return;
        }

        // The Client account check runs first, so it wins even for an employee. For example, an
        // employee of type Manager on a non-client account gets ManagerItems, and a non-client
        // account with no employee gets AccountantItems.
        var items = Session.Session?.AccountType == AccountTypes.Client
            ? BusinessItems
            : Session.IsEmployee && Session.EmployeeSession?.Type == EmployeeType.Manager
                ? ManagerItems
                : Session.IsEmployee && Session.EmployeeSession?.Type == EmployeeType.FinanceClerk
                    ? ClerkItems
                    : AccountantItems;

        NavItems = new ObservableCollection<NavItem>(items);

        // Every list is non-empty, so this selects "home". The returned task is not awaited, but
        // the method contains no await and finishes synchronously.
        if (NavItems.Count > 0)
            SelectNavItem(NavItems[0].Key);
    }

    [RelayCommand]
    private async Task SelectNavItem(string key)
    {
        if (key == "pos")
        {
            var posWindow = _services.GetRequiredService<POSWindow>();
            posWindow.Show();
            return;
        }

        // Searches top-level items plus one level of children; deeper nesting is not searched.
        var flat = NavItems.Concat(NavItems.SelectMany(i => i.Children)).ToList();

        var item = flat.FirstOrDefault(i => i.Key == key);
        // Unknown keys do nothing.
        if (item is null) return;

        // Toggle expand for parent items instead of navigating
        if (item.HasChildren)
        {
            // A parent such as "sales" only toggles its expansion and keeps the current selection.
            item.IsExpanded = !item.IsExpanded;
            return;
        }

        // Keys with no case, such as "businesses", fall to default. The item is still selected and
        // titled, but the module becomes null.
        object? resolved;
        switch (key)
        {
            case "home":
                resolved = _services.GetRequiredService<HomeView>();
                break;
            case "products":
                resolved = _services.GetRequiredService<ProductsView>();
                break;
            case "sales-list":
                resolved = _services.GetRequiredService<SalesView>();
                break;
            case "clients":
                resolved = _services.GetRequiredService<ClientsView>();
                break;
            case "bills":
                resolved = _services.GetRequiredService<BillsView>();
                break;
            case "units":
                // Returns before the selection flags are updated, so re-selecting the active Units
                // view changes nothing.
                if (CurrentModule is UnitsView) return; // Already active
                resolved = _services.GetRequiredService<UnitsView>();
                break;
            case "reports":
                resolved = _services.GetRequiredService<ReportsView>();
                break;
            case "employees":
                if (CurrentModule is EmployeesView) return; // Already active
                resolved = _services.GetRequiredService<EmployeesView>();
                break;
            case "cash-history":
                resolved = _services.GetRequiredService<CashHistoryView>();
                break;
            case "reset-codes":
                resolved = _services.GetRequiredService<ResetCodesView>();
                break;
            case "unit-quantities":
                resolved = _services.GetRequiredService<UnitStockView>();
                break;
            case "pay-slips":
                resolved = _services.GetRequiredService<PaySlipsView>();
                break;
            case "movements":
                resolved = _services.GetRequiredService<MovementsView>();
                break;
            case "analytics":
                resolved = _services.GetRequiredService<AnalyticsView>();
                break;
            default:
                resolved = null;
                break;
        }

        // Marks the matching key and clears every other item, parents included.
        foreach (var navItem in flat)
            navItem.IsSelected = navItem.Key == key;

        ModuleTitle = item.Label;
        CurrentModule = resolved;
    }

    [RelayCommand]
    private async Task NavigateToSettings()
    {
            // Settings has no nav entry, so every item is deselected below.
            CurrentModule = _services.GetRequiredService<SettingsView>();
            ModuleTitle = "Cilësimet";

            // Deselect all nav items when on settings
            foreach (var navItem in NavItems.Concat(NavItems.SelectMany(i => i.Children)).ToList())
            navItem.IsSelected = false;
    }

    [RelayCommand]
    private async Task HandleLogout()
    {
        try
        {
            // The module is cleared before logout, so no module view stays displayed while the
            // session ends.
            CurrentModule = null;
            await Session.LogOutAsync();

            // Close all open POS windows
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // ToList takes a snapshot so that closing windows does not alter the collection
                // being enumerated.
                foreach (var window in desktop.Windows.OfType<POSWindow>().ToList())
                    window.Close();
            }

            // The login page gets its view model from the container and replaces the current page
            // through the navigation service.
            var loginPage = new LoginPage { DataContext = _services.GetRequiredService<LoginViewModel>() };
            await _nav.ReplaceAsync(loginPage);
        }
        catch (Exception ex)
        {
            // Only the message is logged. Steps after the failure are skipped, so the login page
            // may not be shown.
            Logger.Error(ex.Message);
        }
    }
}
