/*
 * Sets up the desktop application: it loads environment files, fixes the thread culture, registers
 * services, views and view models in a dependency container, and picks the first screen. The
 * container is built only under the classic desktop lifetime and is exposed through the static
 * Services property. ShowPos and ShowLoginAsync read it from there. StartupAsync runs without
 * being awaited once the main window exists. It restores the session, passes that session to the
 * window's dialogs, and then opens the POS window, the dashboard or the login page, depending on
 * who is signed in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;
using QuestPDF.Infrastructure;

namespace SyreLia;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        // The QuestPDF license is set before anything else runs, so PDF generation started later
        // never meets an unset license.
        QuestPDF.Settings.License = LicenseType.Community;
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// This is only assigned in the desktop branch of OnFrameworkInitializationCompleted. Under any
    /// other lifetime it stays unset, and ShowPos and ShowLoginAsync return early before they read
    /// it.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void OnFrameworkInitializationCompleted()
    {
        // Each directory that holds a .env file is loaded, the application base directory first
        // and then the working directory. API and any other variables can then come from either
        // place.
        foreach (var dir in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            var envPath = Path.Combine(dir, ".env");
            if (File.Exists(envPath))
                DotNetEnv.Env.Load(envPath);
        }

        // Both the default formatting culture and the default UI culture are fixed, so threads
        // created later share the same number and date formats.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("sq-AL");
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("sq-AL");

        var services = new ServiceCollection();
        services.AddSingleton<ITokenStore, TokenStore>();
        services.AddSingleton<AccessTokenHolder>();
        
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .Build();

        // If AppSettings:Experimental is missing, GetValue returns false, and no experimental
        // header is added.
        bool isExperimental = configuration.GetValue<bool>("AppSettings:Experimental");

        services.AddHttpClient("Api", client =>
        {
            // The API environment variable, which a .env file may supply, replaces the built-in
            // base address. Without it, the fallback address is used.
            client.BaseAddress = new Uri(
                Environment.GetEnvironmentVariable("API") ?? "https://api.salesdesk.example");
            client.DefaultRequestHeaders.Add("X-Device-Type", "desktop");
            if (isExperimental == true)
                client.DefaultRequestHeaders.Add("X-Experimental", "profit-experimental");
        });
        // Any consumer that asks for a plain HttpClient gets the named "Api" client. That client
        // carries the base address and default headers set above.
        services.AddTransient<HttpClient>(sp =>
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api"));

        services.AddSingleton<SessionService>();
        services.AddSingleton<UpdateService>();

        services.AddTransient<LoginViewModel>();
        services.AddTransient<SignUpViewModel>();
        services.AddTransient<ProductsViewModel>();
        services.AddTransient<ProductsView>();
        services.AddTransient<SalesView>();
        services.AddTransient<SalesViewModel>();
        services.AddTransient<ClientsView>();
        services.AddTransient<ClientsViewModel>();
        services.AddTransient<POSViewModel>();
        services.AddTransient<POSWindow>();
        services.AddTransient<EmployeesView>();
        services.AddTransient<EmployeesViewModel>();
        services.AddTransient<BillsView>();
        services.AddTransient<BillsViewModel>();
        services.AddTransient<UnitsView>();
        services.AddTransient<UnitsViewModel>();
        services.AddTransient<HomeView>();
        services.AddTransient<SettingsView>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ReportsView>();
        services.AddTransient<ReportsViewModel>();
        services.AddSingleton<ReportsService>();
        services.AddSingleton<LookupService>();
        services.AddTransient<CashHistoryViewModel>();
        services.AddTransient<CashHistoryView>();
        services.AddTransient<ResetCodesView>();
        services.AddTransient<ResetCodesViewModel>();
        services.AddTransient<UnitStockView>();
        services.AddTransient<UnitStockViewModel>();
        services.AddTransient<PaySlipsView>();
        services.AddTransient<PaySlipsViewModel>();
        services.AddTransient<MovementsView>();
        services.AddTransient<MovementsViewModel>();
        services.AddTransient<AnalyticsView>();
        services.AddTransient<AnalyticsViewModel>();
        services.AddSingleton<UnitStockService>();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var mainWindow = new MainWindow();
            desktop.MainWindow = mainWindow;
            // The factory reads MainNav only when INavigation is first resolved. It then always
            // hands back the navigation control of this one main window.
            services.AddSingleton<Avalonia.Controls.INavigation>(_ => mainWindow.MainNav);
            services.AddSingleton(mainWindow);
            services.AddSingleton<MainViewModel>();

            Services = services.BuildServiceProvider();
            // MainViewModel is a singleton, so the DataContext set here is the same instance that
            // StartupAsync later gives to DashboardPage.
            mainWindow.DataContext = Services.GetRequiredService<MainViewModel>();
            mainWindow._session = Services.GetRequiredService<SessionService>();

            // The task is discarded so that initialization does not wait on network calls.
            // StartupAsync catches its own exceptions, so none of them are lost unnoticed.
            _ = StartupAsync(mainWindow);
        }
        // The theme is applied under every lifetime. Only the exact value "Dark" selects the dark
        // variant, and anything else, including an empty value, gives light.
        var saved = SettingsStore.Load();
        RequestedThemeVariant = saved.Theme == "Dark"
            ? ThemeVariant.Dark
            : ThemeVariant.Light;
        base.OnFrameworkInitializationCompleted();
    }

    private static async System.Threading.Tasks.Task StartupAsync(MainWindow mainWindow)
    {
        try
        {
            var session = Services.GetRequiredService<SessionService>();
            // The dialogs get their session only after InitializeAsync has finished, so they never
            // see a session that is not yet restored.
            await session.InitializeAsync();

            mainWindow.NewSaleDialog.Session = session;
            mainWindow.NewClientDialog.Session = session;
            mainWindow.NewProductDialog.Session = session;
            mainWindow.NewEmployeeDialog.Session = session;
            mainWindow.VerifyPasswordDialog.Session = session;
            mainWindow.ResetCodeDialog.Session = session;
            var lookupService = Services.GetRequiredService<LookupService>();
            var unitStockService = Services.GetRequiredService<UnitStockService>();
            mainWindow.UnitStockDialog.Init(lookupService, unitStockService);

            if (session.IsAuthenticated && session.IsEmployee)
            {
                // Regular employees go to the POS window. Managers and finance clerks go to the
                // dashboard. Any other employee type is logged out and sent to the login page.
                if(session.EmployeeSession?.Type == EmployeeType.Regular)
                {
                    ShowPos();
                    return;
                }
                else if (session.EmployeeSession?.Type == EmployeeType.Manager || session.EmployeeSession?.Type == EmployeeType.FinanceClerk)
                {
                    var dashPage = new Views.DashboardPage { DataContext = mainWindow.DataContext };
                    await mainWindow.MainNav.PushAsync(dashPage);
                    return;
                }
                await session.LogOutAsync();
                await ShowLoginAsync();
                return;
            }
            else if (session.IsAuthenticated)
            {
                var dashPage = new Views.DashboardPage { DataContext = mainWindow.DataContext };
                await mainWindow.MainNav.PushAsync(dashPage);
            }
            else
            {
                var loginPage = new Views.LoginPage
                {
                    DataContext = Services.GetRequiredService<LoginViewModel>()
                };
                await mainWindow.MainNav.PushAsync(loginPage);
            }
        }
        catch (HttpRequestException)
        {
            var vm = Services.GetRequiredService<LoginViewModel>();
            vm.Error = "Nuk ka lidhje me internetin";
            var loginPage = new Views.LoginPage
            {
                DataContext = vm
            };
            await mainWindow.MainNav.PushAsync(loginPage);
        }
        catch (Exception ex)
        {
            // Any other failure is logged, and the user is sent to the login page with no error
            // shown.
            Logger.Error(ex.Message);
            await ShowLoginAsync();
        }
    }

    public static void ShowPos()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;

        var mainWindow = Services.GetRequiredService<Views.MainWindow>();
        var posWindow = Services.GetRequiredService<Views.POSWindow>();

        // The lifetime's MainWindow is switched to the POS window before the main window is
        // hidden, so the lifetime follows the window that is visible.
        desktop.MainWindow = posWindow;
        posWindow.Show();
        mainWindow.Hide();
    }

    /// <summary>
    /// If an error is given, it is shown on a fresh login view model. Otherwise the view model's
    /// default error is left alone.
    /// </summary>
    public static async Task ShowLoginAsync(string? error = null)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;

        var mainWindow = Services.GetRequiredService<Views.MainWindow>();
        var vm = Services.GetRequiredService<LoginViewModel>();
        if (error != null) vm.Error = error;
        var loginPage = new Views.LoginPage { DataContext = vm };

        // Clear back stack
        var nav = mainWindow.MainNav;
        // The stack is popped down to its root page. That root is then replaced with the login
        // page, or the login page is pushed if the stack is empty, so that Back cannot return to
        // pages from the earlier session.
        while (nav.CanGoBack)
            await nav.PopAsync();

        if (nav.NavigationStack.Count == 0)
            await nav.PushAsync(loginPage);
        else
            await nav.ReplaceAsync(loginPage);

        // The main window is made the lifetime's main window again and shown, which undoes the
        // switch that ShowPos made to the POS window.
        desktop.MainWindow = mainWindow;
        mainWindow.Show();
    }
}
