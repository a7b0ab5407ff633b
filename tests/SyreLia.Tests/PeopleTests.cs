/*
 * Drives the clients, units and employees screens in a headless Avalonia app through their view
 * models and MainWindow's dialogs, and checks both the on-screen rows and what the server returns.
 * Each test starts with Setup.StartAsync, which shows the main window and signs up an owner whose
 * SessionService then seeds data over HTTP. Saves and deletes make the view models reload, so most
 * steps wait with TestApp.WaitFor for a row count and Loading to settle before acting or
 * asserting. Lists come 50 rows a page, so 51 items need a second LoadAsync to show them all.
 */
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

/// <summary>Clients, units and employees (issue 8), through the view models and MainWindow's dialogs.</summary>
public class PeopleTests
{
    /// <summary>
    /// Checks that a refresh during the load of page 2 restarts paging from page 1 instead of
    /// mixing the two.
    /// </summary>
    [AvaloniaFact]
    public async Task Clients_list_pages_by_fifty()
    {
        var (_, s) = await Setup.StartAsync();
        // 51 clients is one full page of 50 plus one, so a count of 51 is reachable only after
        // page 2 is loaded.
        for (var i = 0; i < 51; i++) await Setup.NewClientAsync(s, $"Klient {i}");

        var vm = App.Services.GetRequiredService<ClientsViewModel>();
        // The first page loads by itself after sign-in; waiting for Loading to clear keeps the
        // next LoadAsync from overlapping that load.
        await TestApp.WaitFor(() => vm.VisibleClients.Count == 50 && !vm.Loading);
        // A refresh while the second page loads shows page 1 again, and paging goes on from it.
        var paging = vm.LoadAsync();
        // The refresh runs while the page-2 load started just before is still in flight.
        await vm.RefreshCommand.ExecuteAsync(null);
        // Lets the interrupted page load finish, so any rows or page number it leaves behind would
        // show in the final count.
        await paging;
        // Starting from a refreshed page 1, this load must fetch page 2 and give 50 + 1 = 51 rows;
        // rows appended by the interrupted load would make the count differ.
        await vm.LoadAsync();

        Assert.Equal(51, vm.VisibleClients.Count);
    }

    [AvaloniaFact]
    public async Task A_client_is_added_then_edited_even_after_the_access_token_expired()
    {
        var (main, _) = await Setup.StartAsync();
        var vm = App.Services.GetRequiredService<ClientsViewModel>();
        var dlg = main.NewClientDialog;
        // A reload asked for while the first page is still loading is dropped.
        await TestApp.WaitFor(() => !vm.Loading);

        // Opens the same NewClientDialog that the edit command later reuses, held in dlg.
        vm.ShowNewClientFormCommand.Execute(null);
        await TestApp.WaitFor(() => dlg.IsVisible);
        // Every field except the code is filled; the empty-field test shows that leaving the phone
        // out blocks the save.
        dlg.NameBox.Text = "Blerim Gashi"; dlg.CountryBox.Text = "Kosovë"; dlg.CityBox.Text = "Pejë";
        dlg.PhoneBox.Text = "044123456"; dlg.UniqueNumberBox.Text = "UN-1";
        Setup.Click(dlg.SaveButton);
        // The row appears only after the save makes the list reload.
        await TestApp.WaitFor(() => vm.VisibleClients.Count == 1);

        // The save's first request is refused with 401; the retry after the refresh must go out anew.
        App.Services.GetRequiredService<AccessTokenHolder>().Token = "expired";
        // The edit command opens the dialog prefilled from the row it is given.
        vm.EditClientCommand.Execute(vm.VisibleClients[0]);
        await TestApp.WaitFor(() => dlg.IsVisible);
        // The code is shown in Cells[1], which the wait below reads.
        dlg.CodeBox.Text = "K-7";
        Setup.Click(dlg.SaveButton);

        // Passing means the retried save went through: the dialog closed, the single client now
        // shows "K-7", and no second row was added.
        await TestApp.WaitFor(() => !dlg.IsVisible && vm.VisibleClients.Count == 1 && vm.VisibleClients[0].Cells[1] == "K-7");
    }

    [AvaloniaFact]
    public async Task The_client_dialog_names_an_empty_required_field_and_saves_nothing()
    {
        var (main, s) = await Setup.StartAsync();
        var dlg = main.NewClientDialog;

        // A null argument opens the dialog for a new client; its task is discarded because the
        // save is expected never to complete it.
        _ = dlg.ShowAsync(null);
        // The phone is the one required field left empty.
        dlg.NameBox.Text = "Drita"; dlg.CountryBox.Text = "Kosovë"; dlg.CityBox.Text = "Pejë"; dlg.UniqueNumberBox.Text = "UN-2";
        Setup.Click(dlg.SaveButton);

        // Asserted straight after the click with no wait, so the check runs in the dialog before
        // anything is sent.
        Assert.True(dlg.IsVisible);
        Assert.Contains("Telefoni", dlg.ErrorText.Text);
        // The server's first page is still empty, so no client was created.
        Assert.Empty(await Setup.GetAsync<List<ClientDto>>(s, "api/clients?page=1"));
    }

    [AvaloniaFact]
    public async Task Clients_are_deleted_one_directly_and_the_selected_after_the_confirm_dialog()
    {
        var (main, s) = await Setup.StartAsync();
        // Each client gets a unique number built from its name, e.g. "UN-A", so the four names
        // give four different numbers.
        foreach (var n in new[] { "A", "B", "C", "D" }) await Setup.NewClientAsync(s, n);
        var vm = App.Services.GetRequiredService<ClientsViewModel>();
        await TestApp.WaitFor(() => vm.VisibleClients.Count == 4);
        // A refresh shows the rows unticked, so it leaves nothing selected.
        vm.VisibleClients[3].IsSelected = true; vm.UpdateSelectedClientsCommand.Execute(vm.VisibleClients[3]);
        // The tick on the fourth row is set just before; after the refresh the delete button must
        // be off again.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.False(vm.DeleteButtonEnabled);

        // A single delete finishes without any confirm overlay, leaving 3 rows.
        await vm.DeleteClientCommand.ExecuteAsync(vm.VisibleClients[0]);
        // Ticks the first two of the three remaining rows; each tick is reported to the view model
        // by UpdateSelectedClientsCommand.
        foreach (var row in vm.VisibleClients.Take(2)) { row.IsSelected = true; vm.UpdateSelectedClientsCommand.Execute(row); }
        Assert.True(vm.DeleteButtonEnabled);
        // Deleting the selection waits for the confirm overlay, which the next lines answer.
        vm.DeleteSelectedClientsCommand.Execute(null);
        await TestApp.WaitFor(() => main.ConfirmDialogOverlay.IsVisible);
        Setup.Click(main.ConfirmDialogOverlay.ConfirmButton);

        // 4 clients minus 1 deleted directly minus 2 selected leaves 1.
        await TestApp.WaitFor(() => vm.VisibleClients.Count == 1 && !vm.Loading);
        var left = Assert.Single(await Setup.GetAsync<List<ClientDto>>(s, "api/clients?page=1"));
        // The row left on screen is the same client the server still holds.
        Assert.Equal(vm.VisibleClients[0].Id, left.Id);
    }

    [AvaloniaFact]
    public async Task A_unit_is_added_and_edited_with_a_city_from_the_list()
    {
        var (main, s) = await Setup.StartAsync();
        var vm = App.Services.GetRequiredService<UnitsViewModel>();
        var dlg = main.UnitDialog;

        // Only the name and city are set; the country asserted below must come from the chosen
        // city.
        vm.ShowNewUnitFormCommand.Execute(null);
        await TestApp.WaitFor(() => dlg.IsVisible);
        dlg.NameBox.Text = "Prizren 1";
        dlg.CityCombo.SelectedItem = "Prizren";
        Setup.Click(dlg.SaveButton);
        await TestApp.WaitFor(() => vm.Units.Count == 1 && !vm.Loading);
        // The city "Prizren" was picked from the list and the unit is saved with country "Kosovë".
        Assert.Equal("Kosovë", vm.Units[0].Country);

        vm.EditUnitCommand.Execute(vm.Units[0]);
        await TestApp.WaitFor(() => dlg.IsVisible);
        // The edit dialog preselects the unit's saved city in the combo.
        Assert.Equal("Prizren", dlg.CityCombo.SelectedItem);
        dlg.CityCombo.SelectedItem = "Ferizaj";
        Setup.Click(dlg.SaveButton);

        // The list reloads after the edit, and the single unit now carries the new city.
        await TestApp.WaitFor(() => !vm.Loading && vm.Units.Count == 1 && vm.Units[0].City == "Ferizaj");

        // A refresh while the second page loads shows page 1 again, and paging goes on from it.
        for (var i = 0; i < 50; i++) await Setup.NewUnitAsync(s, $"Njësia {i}");
        // The owner's unit plus 50 new ones make 51, so the list has two pages; this refresh makes
        // page 1 current first.
        await vm.RefreshCommand.ExecuteAsync(null);
        var paging = vm.LoadAsync();
        await vm.RefreshCommand.ExecuteAsync(null);
        await paging;
        // After the interrupted paging, only page 1 is shown: 50 units.
        Assert.Equal(50, vm.Units.Count);
        await vm.LoadAsync();
        // The next LoadAsync fetches page 2, adding the 51st unit.
        Assert.Equal(51, vm.Units.Count);
    }

    [AvaloniaFact]
    public async Task The_unit_dialog_shows_the_servers_refusal()
    {
        var (main, _) = await Setup.StartAsync();
        var dlg = main.UnitDialog;

        // The row's id matches no stored unit, so the update the dialog sends is refused by the
        // server.
        var saved = dlg.ShowAsync(new UnitRowDisplay { Id = 987654, Name = "Gone", Country = "Kosovë", City = "Pejë" },
            App.Services.GetRequiredService<SessionService>());
        Setup.Click(dlg.SaveButton);

        // The wait also needs the Save button enabled again, so it passes only after the request
        // has ended.
        await TestApp.WaitFor(() => dlg.ErrorText.IsVisible && dlg.SaveButton.IsEnabled);
        Assert.Equal("Njësia nuk u gjet", dlg.ErrorText.Text);
        // The dialog's task stays pending, so a refused save keeps the dialog open.
        Assert.False(saved.IsCompleted);
    }

    [AvaloniaFact]
    public async Task New_employees_take_a_unit_from_the_paged_list_and_a_finance_clerk_none()
    {
        var (main, s) = await Setup.StartAsync();
        long last = 0;
        // 51 units put the last one on a second page, so the dialog's unit list must hold more
        // than the first 50 for the Single lookup in FillEmployeeAsync to find it.
        for (var i = 0; i < 51; i++) last = await Setup.NewUnitAsync(s, $"Njësia {i}");
        var vm = App.Services.GetRequiredService<EmployeesViewModel>();
        var dlg = main.NewEmployeeDialog;

        // Type index 0 maps to EmployeeType.Regular, as the assertions below confirm.
        await Setup.FillEmployeeAsync(vm, dlg, "arkatari1", 0, last);
        Setup.Click(dlg.SaveButton);
        await TestApp.WaitFor(() => vm.Employees.Count == 1 && !vm.Loading);
        // Type index 2 is the finance clerk, whose unit panel is hidden, so no unit is picked.
        await Setup.FillEmployeeAsync(vm, dlg, "financa1", 2, null);
        Assert.False(dlg.UnitPanel.IsVisible);
        Setup.Click(dlg.SaveButton);
        await TestApp.WaitFor(() => vm.Employees.Count == 2 && !vm.Loading);

        var cashier = vm.Employees.Single(e => e.Username == "arkatari1");
        var clerk = vm.Employees.Single(e => e.Username == "financa1");
        // Type and unit are compared as one tuple; the cashier must hold the unit from page 2.
        Assert.Equal((EmployeeType.Regular, (long?)last), (cashier.Type, cashier.UnitId));
        Assert.Equal((EmployeeType.FinanceClerk, (long?)null), (clerk.Type, clerk.UnitId));
    }

    [AvaloniaFact]
    public async Task The_employee_dialog_refuses_a_too_short_password()
    {
        var (main, s) = await Setup.StartAsync();
        var unit = await Setup.NewUnitAsync(s, "Pejë 1");
        var vm = App.Services.GetRequiredService<EmployeesViewModel>();
        var dlg = main.NewEmployeeDialog;

        await Setup.FillEmployeeAsync(vm, dlg, "arkatari1", 0, unit);
        // "short12" has 7 characters, one fewer than the 8 the message asks for.
        dlg.PasswordBox.Text = dlg.ConfirmPasswordBox.Text = "short12";
        Setup.Click(dlg.SaveButton);

        // Checked with no wait: the length rule stops the save in the dialog before any request.
        Assert.True(dlg.IsVisible);
        Assert.Equal("Fjalëkalimi duhet të ketë së paku 8 karaktere.", dlg.ErrorText.Text);
        // The server's employee list is still empty, so nothing was created.
        Assert.Empty(await Setup.GetAsync<List<Employee>>(s, "api/employees?page=1"));
    }

    [AvaloniaFact]
    public async Task An_employee_is_edited_then_deleted_alone_and_with_the_selection()
    {
        var (main, s) = await Setup.StartAsync();
        var unit = await Setup.NewUnitAsync(s, "Pejë 1");
        // Four regular employees, all in the same unit.
        foreach (var u in new[] { "anila", "besim", "dardan", "edona" }) await Setup.NewEmployeeAsync(s, u, 0, unit);
        var vm = App.Services.GetRequiredService<EmployeesViewModel>();
        var dlg = main.NewEmployeeDialog;
        await TestApp.WaitFor(() => vm.Employees.Count == 4);
        var ticked = vm.Employees.Single(e => e.Username == "dardan");
        // Ticking dardan before the edit lets the test check that the reload after the save drops
        // the selection.
        ticked.IsSelected = true; vm.UpdateSelectedEmployeesCommand.Execute(ticked);

        vm.EditEmployeeCommand.Execute(vm.Employees.Single(e => e.Username == "anila"));
        // Waits for the dialog to be ready as well as visible before changing the username.
        await TestApp.WaitFor(() => dlg.IsVisible && dlg.SaveButton.IsEnabled);
        dlg.UsernameBox.Text = "anila2";
        Setup.Click(dlg.SaveButton);
        // The rename shows only once the list has reloaded.
        await TestApp.WaitFor(() => !vm.Loading && vm.Employees.Any(e => e.Username == "anila2"));
        // The reloaded rows show unticked, so the selection went with them.
        Assert.False(vm.DeleteButtonEnabled || vm.SelectedEmployees.Any());

        // Deletes besim on its own, without a confirmation.
        await vm.DeleteEmployeeCommand.ExecuteAsync(vm.Employees.Single(e => e.Username == "besim"));
        // dardan is ticked again, because the reload cleared the earlier selection.
        foreach (var e in vm.Employees.Where(e => e.Username is "dardan" or "edona")) { e.IsSelected = true; vm.UpdateSelectedEmployeesCommand.Execute(e); }
        await vm.DeleteSelectedEmployeesCommand.ExecuteAsync(null);

        // Of the four only the renamed anila2 is left, both on screen and on the server.
        Assert.Equal(["anila2"], vm.Employees.Select(e => e.Username));
        Assert.Equal(["anila2"], (await Setup.GetAsync<List<Employee>>(s, "api/employees?page=1")).Select(e => e.Username));
    }

    [AvaloniaFact]
    public async Task Employees_list_pages_by_fifty_and_a_refresh_during_the_second_page_shows_page_one()
    {
        var (_, s) = await Setup.StartAsync();
        var unit = await Setup.NewUnitAsync(s, "Pejë 1");
        // Posts each employee directly instead of through Setup.NewEmployeeAsync, whose lookup
        // reads only page 1 of the list after every add.
        for (var i = 0; i < 51; i++)
            await TestApp.Send(s, HttpMethod.Post, "api/employees", new { username = $"punonjes{i}", password = "password1", unitId = unit, type = 0 });
        var vm = App.Services.GetRequiredService<EmployeesViewModel>();
        // The first page of 50 employees loads once signed in; the 51st needs a second page.
        await TestApp.WaitFor(() => vm.Employees.Count == 50 && !vm.Loading);

        var paging = vm.LoadAsync();
        await vm.RefreshCommand.ExecuteAsync(null);
        await paging;
        await vm.LoadAsync();

        // As with clients, a refresh during paging restarts from page 1, and the next load brings
        // the total to 51.
        Assert.Equal(51, vm.Employees.Count);
    }

    [AvaloniaFact]
    public async Task A_manager_lists_only_its_units_employees()
    {
        var (_, s) = await Setup.StartAsync();
        var mine = await Setup.NewUnitAsync(s, "Pejë 1");
        // tjetri belongs to a different unit and must not appear for the manager.
        await Setup.NewEmployeeAsync(s, "tjetri", 0, await Setup.NewUnitAsync(s, "Prizren 1"));
        await Setup.NewEmployeeAsync(s, "arkatari", 0, mine);
        // Type 1 is the manager; the program's session now signs in as this employee in the unit
        // mine.
        await Setup.SignInEmployeeAsync(s, "menaxheri", 1, mine);

        var vm = App.Services.GetRequiredService<EmployeesViewModel>();

        // The list loads under the manager's session once signed in.
        await TestApp.WaitFor(() => vm.Employees.Count > 0 && !vm.Loading);
        Assert.True(vm.IsManager);
        // Sorted because the order is not part of the check; only the two employees of the
        // manager's own unit are listed.
        Assert.Equal(["arkatari", "menaxheri"], vm.Employees.Select(e => e.Username).Order());
    }
}

/// <summary>Set-up shared by PeopleTests and CashHistoryTests: data through the stand-in, clicks on dialog buttons.</summary>
static class Setup
{
    /// <summary>Shows the main window and, once the program's start has handed the session to the
    /// dialogs, signs up an owner.</summary>
    public static async Task<(MainWindow, SessionService)> StartAsync()
    {
        var main = App.Services.GetRequiredService<MainWindow>();
        main.Show();
        await TestApp.WaitFor(() => main.ResetCodeDialog.Session is not null);
        return (main, await TestApp.SignUpOwnerAsync());
    }

    /// <summary>The HOME is shared by all tests: a test that signed in leaves no refresh token behind,
    /// so the next program starts signed out.</summary>
    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The body is parsed as T without checking the status code first.
    /// </summary>
    public static async Task<T> GetAsync<T>(SessionService s, string url)
        => (await (await TestApp.Send(s, HttpMethod.Get, url)).Content.ReadFromJsonAsync<T>())!;

    /// <summary>
    /// Every unit is created in Pejë, Kosovë, whatever its name; the id is read from the created
    /// unit the server returns.
    /// </summary>
    public static async Task<long> NewUnitAsync(SessionService s, string name)
    {
        var r = await TestApp.Send(s, HttpMethod.Post, "api/units", new { name, country = "Kosovë", city = "Pejë" });
        return (await r.Content.ReadFromJsonAsync<Unit>())!.Id;
    }

    /// <summary>
    /// The unique number is built from the name, so clients with different names get different
    /// numbers.
    /// </summary>
    public static Task NewClientAsync(SessionService s, string name) => TestApp.Send(s, HttpMethod.Post, "api/clients",
        new { name, country = "Kosovë", city = "Pejë", phoneNumber = "044000000", uniqueNumber = "UN-" + name });

    /// <summary>
    /// EnsureSuccessStatusCode throws if the server refuses the employee; the id is then found by
    /// username on page 1 only.
    /// </summary>
    public static async Task<long> NewEmployeeAsync(SessionService s, string username, int type, long? unitId)
    {
        (await TestApp.Send(s, HttpMethod.Post, "api/employees", new { username, password = "password1", unitId, type })).EnsureSuccessStatusCode();
        return (await GetAsync<List<Employee>>(s, "api/employees?page=1")).Single(e => e.Username == username).Id;
    }

    /// <summary>Adds an employee and signs the program's session in as it.</summary>
    public static async Task SignInEmployeeAsync(SessionService s, string username, int type, long? unitId)
    {
        await NewEmployeeAsync(s, username, type, unitId);
        // Signs in to the owner's business with the password "password1" that NewEmployeeAsync
        // gives every employee.
        await s.EmployeeSignIn(s.Session!.BusinessName, username, "password1");
    }

    /// <summary>Opens the new-employee dialog from the list and fills it; a null unit leaves the unit unpicked.</summary>
    public static async Task FillEmployeeAsync(EmployeesViewModel vm, NewEmployeeDialog dlg, string username, int type, long? unitId)
    {
        vm.ShowNewEmployeeFormCommand.Execute(null);
        // Fields are set only once the dialog is visible and its Save button is enabled.
        await TestApp.WaitFor(() => dlg.IsVisible && dlg.SaveButton.IsEnabled);
        dlg.UsernameBox.Text = username;
        // The type is chosen by its position in TypeCombo, e.g. 0 for a regular employee and 2 for
        // a finance clerk.
        dlg.TypeCombo.SelectedIndex = type;
        // Single throws unless exactly one loaded unit in the combo has this id.
        if (unitId is not null) dlg.UnitCombo.SelectedItem = dlg.UnitCombo.Items.Cast<Unit>().Single(u => u.Id == unitId);
        // The same 9-character password goes into both boxes, enough for the 8-character minimum.
        dlg.PasswordBox.Text = dlg.ConfirmPasswordBox.Text = "password1";
    }
}
