/*
 * Checks that a first start with no saved refresh token opens MainWindow's navigation on a
 * LoginPage bound to a LoginViewModel.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task With_no_refresh_token_the_main_window_opens_on_the_login_page()
    {
        var main = App.Services.GetRequiredService<MainWindow>();
        main.Show();

        // The first page arrives after startup, so the test waits for it.
        await TestApp.WaitFor(() => main.MainNav.NavigationStack.Count > 0);

        var page = Assert.IsType<LoginPage>(main.MainNav.NavigationStack[0]);
        Assert.IsType<LoginViewModel>(page.DataContext);
    }
}
