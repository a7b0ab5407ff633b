/*
 * Drives the program's own view models, services and windows, taken from App.Services, against the
 * server, so the signed-in session, the main window and saved tokens carry from step to step. Each
 * test first calls Auth.StartedAsync so the main window is up. It then signs up an owner, which
 * employee sign-ins need, because AddEmployeesAsync creates their unit and accounts through the
 * API as that owner. A restart is imitated by a new SessionService over a new TokenStore, which
 * can only restore what the earlier session saved.
 */
using System.Net;
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

/// <summary>Sign-up, sign-in, employee sign-in, session restore, the menu per role, settings and logout.</summary>
public class AuthTests
{
    /// <summary>
    /// Runs SignUpViewModel's checks in order: an incomplete form first, then a wrong invitation
    /// code, then a success that moves the main window to the dashboard.
    /// </summary>
    [AvaloniaFact]
    public async Task Sign_up_lands_signed_in_on_the_dashboard_and_reports_an_empty_field_or_a_wrong_code()
    {
        var main = await Auth.StartedAsync();
        var vm = App.Services.GetRequiredService<SignUpViewModel>();
        vm.FirstName = "Arta"; vm.LastName = "Krasniqi"; vm.Email = $"{Guid.NewGuid():N}@example.com";
        vm.Password = vm.ConfirmPassword = "secret12"; vm.InvitationCode = "SYRELIA-LOCAL-2025";
        // BusinessName is still unset, so the form counts as incomplete even with the right
        // invitation code.
        await vm.HandleSignUpCommand.ExecuteAsync(null);
        Assert.Equal("Ju lutemi kompletoni formen", vm.Error);
        // The form is now complete, so only the invitation code is wrong.
        vm.BusinessName = "Dyqani " + Guid.NewGuid().ToString("N")[..6]; vm.InvitationCode = "WRONG";
        await vm.HandleSignUpCommand.ExecuteAsync(null);
        Assert.Equal("Kodi i fteses nuk eshte valid", vm.Error);

        vm.InvitationCode = "SYRELIA-LOCAL-2025";
        await vm.HandleSignUpCommand.ExecuteAsync(null);

        Assert.Equal("", vm.Error);
        Assert.IsType<DashboardPage>(main.MainNav.NavigationStack.Last());
        var session = App.Services.GetRequiredService<SessionService>();
        Assert.Equal(vm.BusinessName, session.Session?.BusinessName);
        Assert.Contains(App.Services.GetRequiredService<MainViewModel>().NavItems, i => i.Key == "products");
        // A fresh TokenStore finds a refresh token, so the sign-up saved it beyond the session's
        // own instance.
        Assert.NotNull(new TokenStore().GetRefreshToken());
    }

    [AvaloniaFact]
    public async Task An_owner_signs_in_with_email_and_password_after_signing_up()
    {
        var main = await Auth.StartedAsync();
        var (session, email) = await Auth.SignUpAsync();
        // Logging out first makes the sign-in below start from a signed-out session.
        await session.LogOutAsync();

        var vm = App.Services.GetRequiredService<LoginViewModel>();
        vm.Email = email; vm.Password = "secret12";
        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.True(session.IsAuthenticated);
        Assert.False(session.IsEmployee);
        Assert.IsType<DashboardPage>(main.MainNav.NavigationStack.Last());
    }

    [AvaloniaFact]
    public async Task Sign_in_errors_show_the_client_s_own_messages_and_leave_the_user_signed_out()
    {
        await Auth.StartedAsync();
        var (session, email) = await Auth.SignUpAsync();
        var business = session.Session!.BusinessName;
        await Auth.AddEmployeesAsync(session, ("kasa1", EmployeeType.Regular));
        await session.LogOutAsync();
        var vm = App.Services.GetRequiredService<LoginViewModel>();

        // With both fields empty, the email format is the first thing checked.
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Email adresa nuk eshte valide", vm.Error);
        vm.Email = "nobody@example.com"; vm.Password = "secret12";
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Nuk u gjet ndonje llogari me kete email", vm.Error);
        vm.Email = email; vm.Password = "wrongpass";
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Fjalekalimi eshte gabim", vm.Error);

        // Employee sign-in checks the business name before the username or password.
        vm.BusinessName = ""; vm.Username = "kasa1"; vm.Password = "secret123";
        await vm.HandleEmployeeSignInCommand.ExecuteAsync(null);
        Assert.Equal("Shkruani emrin e biznesit", vm.Error);
        vm.BusinessName = business; vm.Password = "wrongpass";
        await vm.HandleEmployeeSignInCommand.ExecuteAsync(null);
        Assert.Equal("Fjalekalimi eshte gabim", vm.Error);
        // None of the failed attempts, by the owner or by the employee, left a session behind.
        Assert.False(session.IsAuthenticated);
    }

    [AvaloniaFact]
    public async Task Employee_sign_in_sends_a_regular_employee_to_POS_and_a_manager_or_clerk_to_their_dashboard()
    {
        var main = await Auth.StartedAsync();
        // The owner's email is not needed here, so the helper's sign-up is called directly.
        var session = await TestApp.SignUpOwnerAsync();
        var business = session.Session!.BusinessName;
        await Auth.AddEmployeesAsync(session, ("kasa1", EmployeeType.Regular), ("menaxher1", EmployeeType.Manager),
            ("financa1", EmployeeType.FinanceClerk));
        await session.LogOutAsync();
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var menu = App.Services.GetRequiredService<MainViewModel>();
        await Auth.EmployeeSignInAsync(business, "kasa1");
        // A regular employee gets the POS window as the application's main window, and the main
        // window is hidden.
        Assert.IsType<POSWindow>(desktop.MainWindow);
        Assert.False(main.IsVisible);
        await session.LogOutAsync();

        await Auth.EmployeeSignInAsync(business, "menaxher1");
        Assert.IsType<DashboardPage>(main.MainNav.NavigationStack.Last());
        // A manager's menu is exactly these keys in this order, so products and units, among
        // others, are left out.
        Assert.Equal(["home", "sales", "bills", "employees", "cash-history", "pay-slips", "movements"],
            menu.NavItems.Select(i => i.Key));
        await Auth.SidebarShows(main, business);
        await session.LogOutAsync();

        await Auth.EmployeeSignInAsync(business, "financa1");
        Assert.IsType<DashboardPage>(main.MainNav.NavigationStack.Last());
        Assert.Contains(menu.NavItems, i => i.Key == "units");
        await Auth.SidebarShows(main, business);
        // A finance clerk sees units, but the sales item has no POS child.
        Assert.DoesNotContain(menu.NavItems.Single(i => i.Key == "sales").Children, c => c.Key == "pos");
    }

    [AvaloniaFact]
    public async Task A_401_is_refreshed_once_and_the_request_retried()
    {
        await Auth.StartedAsync();
        var session = await TestApp.SignUpOwnerAsync();
        var token = App.Services.GetRequiredService<AccessTokenHolder>();
        // A token the server rejects forces a 401 on the next request.
        token.Token = "stale";

        // Send refreshes with the saved refresh token and retries once, so OK comes back and the
        // holder carries a new token.
        var retried = await TestApp.Send(session, HttpMethod.Get, "api/auth/session");
        Assert.Equal(HttpStatusCode.OK, retried.StatusCode);
        Assert.NotEqual("stale", token.Token);

        // When the refresh fails too, the 401 comes back and the session ends.
        token.Token = "stale";
        // The saved refresh token is replaced by one the server won't accept, so the refresh
        // itself fails.
        App.Services.GetRequiredService<ITokenStore>().SaveRefreshToken("revoked");
        var refused = await TestApp.Send(session, HttpMethod.Get, "api/auth/session");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.False(session.IsAuthenticated);
    }

    [AvaloniaFact]
    public async Task A_manager_sees_only_the_employees_of_its_unit()
    {
        await Auth.StartedAsync();
        var session = await TestApp.SignUpOwnerAsync();
        var business = session.Session!.BusinessName;
        // Each AddEmployeesAsync call makes its own unit, so menaxher1 and kasa1 share one unit
        // and kasa2 is in another.
        await Auth.AddEmployeesAsync(session, ("menaxher1", EmployeeType.Manager), ("kasa1", EmployeeType.Regular));
        await Auth.AddEmployeesAsync(session, ("kasa2", EmployeeType.Regular));
        await session.LogOutAsync();
        await Auth.EmployeeSignInAsync(business, "menaxher1");

        var vm = App.Services.GetRequiredService<EmployeesViewModel>();
        await TestApp.WaitFor(() => !vm.Loading);

        // Order() sorts the names, so the check does not depend on the order the list is loaded
        // in.
        Assert.Equal(["kasa1", "menaxher1"], vm.Employees.Select(e => e.Username).Order());
    }

    [AvaloniaFact]
    public async Task The_next_start_restores_the_last_owner_or_employee_session()
    {
        await Auth.StartedAsync();
        var session = await TestApp.SignUpOwnerAsync();
        var business = session.Session!.BusinessName;
        // The next start restores the owner's session from the saved refresh token.
        Assert.Equal(business, (await Auth.NextStartAsync()).Session?.BusinessName);

        await Auth.AddEmployeesAsync(session, ("menaxher1", EmployeeType.Manager));
        await session.LogOutAsync();
        await Auth.EmployeeSignInAsync(business, "menaxher1");

        // After an employee sign-in, the next start restores an employee session together with its
        // type.
        var next = await Auth.NextStartAsync();
        Assert.True(next.IsAuthenticated && next.IsEmployee);
        Assert.Equal(EmployeeType.Manager, next.EmployeeSession?.Type);

        // A start while the server can't be reached leaves the service signed out instead of failing.
        var offline = new SessionService(new TokenStore(), new AccessTokenHolder(), new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") });
        await offline.InitializeAsync();
        Assert.False(offline.IsAuthenticated);
    }

    [AvaloniaFact]
    public async Task The_sidebar_shows_the_business_and_each_item_shows_its_module_and_title()
    {
        var main = await Auth.StartedAsync();
        var vm = App.Services.GetRequiredService<LoginViewModel>();
        var (session, email) = await Auth.SignUpAsync();
        await session.LogOutAsync();
        vm.Email = email; vm.Password = "secret12";
        await vm.SubmitCommand.ExecuteAsync(null);
        var menu = App.Services.GetRequiredService<MainViewModel>();
        var dashboard = (DashboardPage)main.MainNav.NavigationStack.Last();

        await Auth.SidebarShows(main, session.Session!.BusinessName);
        Assert.IsType<HomeView>(menu.CurrentModule);

        var sales = menu.NavItems.Single(i => i.Key == "sales");
        // Selecting a parent item only expands it; the module changes when a child, here clients,
        // is selected.
        await menu.SelectNavItemCommand.ExecuteAsync("sales");
        Assert.True(sales.IsExpanded);
        await menu.SelectNavItemCommand.ExecuteAsync("clients");
        Assert.IsType<ClientsView>(menu.CurrentModule);
        // Waits until the layout shows both the module's title text and the ClientsView itself,
        // not only until the view model has switched.
        await TestApp.WaitFor(() => dashboard.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Klientët")
            && dashboard.GetVisualDescendants().OfType<ClientsView>().Any());
        await menu.SelectNavItemCommand.ExecuteAsync("home");
        Assert.IsType<HomeView>(menu.CurrentModule);
        // Home's title is "Ballina".
        Assert.Equal("Ballina", menu.ModuleTitle);
    }

    [AvaloniaFact]
    public async Task The_theme_switch_applies_at_once_and_is_kept_and_the_version_shows()
    {
        await Auth.StartedAsync();
        var vm = App.Services.GetRequiredService<SettingsViewModel>();
        // The version starts with at least a major and a minor number.
        Assert.Matches(@"^\d+\.\d+", vm.Version);

        vm.IsDarkMode = true;
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        // SettingsStore.Load reads the theme back, so the switch was saved at once as well as
        // applied.
        Assert.Equal("Dark", SettingsStore.Load().Theme);
        vm.IsDarkMode = false;
        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        Assert.Equal("Light", SettingsStore.Load().Theme);
    }

    [AvaloniaFact]
    public async Task Logout_from_the_sidebar_ends_the_session_closes_POS_windows_and_returns_to_login()
    {
        var main = await Auth.StartedAsync();
        var session = await TestApp.SignUpOwnerAsync();
        var menu = App.Services.GetRequiredService<MainViewModel>();
        // Selecting pos opens the POS in its own window, which the logout below must close.
        await menu.SelectNavItemCommand.ExecuteAsync("pos");
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        Assert.Single(desktop.Windows.OfType<POSWindow>());

        await menu.HandleLogoutCommand.ExecuteAsync(null);

        Assert.False(session.IsAuthenticated);
        Assert.Empty(desktop.Windows.OfType<POSWindow>());
        Assert.IsType<LoginPage>(main.MainNav.NavigationStack.Last());
        // A next start finds nothing to restore, so the logout also dropped the saved refresh
        // token.
        Assert.False((await Auth.NextStartAsync()).IsAuthenticated);
    }
}

/// <summary>
/// Helpers for the tests above. They go through the program's own services and view models, so they
/// sign in and out the same session that the tests check.
/// </summary>
static class Auth
{
    /// <summary>Shows the main window and waits until the start has put its first page up.</summary>
    public static async Task<MainWindow> StartedAsync()
    {
        var main = App.Services.GetRequiredService<MainWindow>();
        main.Show();
        await TestApp.WaitFor(() => main.MainNav.NavigationStack.Count > 0);
        return main;
    }

    /// <summary>Waits until the main window's sidebar shows the text, as its header does the business name.</summary>
    public static Task SidebarShows(MainWindow main, string text) => TestApp.WaitFor(() => main.GetVisualDescendants()
        .OfType<Sidebar>().SelectMany(s => s.GetVisualDescendants().OfType<TextBlock>()).Any(t => t.Text == text));

    /// <summary>A new owner and business, signed up through the program's SessionService; password "secret12".</summary>
    public static async Task<(SessionService, string Email)> SignUpAsync()
    {
        // A new GUID for each call keeps every owner's email distinct from earlier sign-ups.
        var email = $"owner{Guid.NewGuid():N}@example.com";
        return (await TestApp.SignUpOwnerAsync(email: email), email);
    }

    /// <summary>A new unit with the given employees (password "secret123"), made by the signed-in owner.</summary>
    public static async Task AddEmployeesAsync(SessionService owner, params (string Username, EmployeeType Type)[] employees)
    {
        // The country and city must be values from the client's Countries list, which the unit
        // route checks; the random suffix keeps unit names distinct.
        var unit = await TestApp.Send(owner, HttpMethod.Post, "api/units",
            new { name = "Njesia " + Guid.NewGuid().ToString("N")[..6], country = "Kosovë", city = "Prishtinë" });
        // The created unit's Id is read back so that every employee below is assigned to that
        // unit.
        var unitId = (await unit.Content.ReadFromJsonAsync<Unit>())!.Id;
        foreach (var (username, type) in employees)
            Assert.True((await TestApp.Send(owner, HttpMethod.Post, "api/employees",
                new { username, password = "secret123", unitId, type = (int)type })).IsSuccessStatusCode);
    }

    public static async Task EmployeeSignInAsync(string business, string username)
    {
        var vm = App.Services.GetRequiredService<LoginViewModel>();
        vm.BusinessName = business; vm.Username = username; vm.Password = "secret123";
        await vm.HandleEmployeeSignInCommand.ExecuteAsync(null);
        // An empty Error confirms that the sign-in went through; callers then check where it led.
        Assert.Equal("", vm.Error);
    }

    /// <summary>What the next start of the program gets: a new session service over the saved tokens.</summary>
    public static async Task<SessionService> NextStartAsync()
    {
        // Only the refresh token saved through TokenStore carries over, because the new
        // AccessTokenHolder starts empty. The app's HttpClient is reused so the new session
        // reaches the same server.
        var session = new SessionService(new TokenStore(), new AccessTokenHolder(),
            App.Services.GetRequiredService<HttpClient>());
        await session.InitializeAsync();
        return session;
    }
}
