/*
 * Exercises the cash history and reset-code screens end to end. Each test starts a fresh app and
 * session through Setup and seeds units, employees, cash movements and reset codes through the
 * HTTP routes or view models. It then resolves the view model from App.Services and polls with
 * TestApp.WaitFor until loading ends. The history tests check row order, employee display, totals,
 * filters, reset, date validation, paging and a manager's unit scope. The reset-code tests cover
 * list paging, the empty-state text and ResetCodeDialog, which FillCodeAsync fills and saves.
 * CashAsync posts one cash action against the unit's current register.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

/// <summary>Cash history and reset codes (issue 10), through the view models and ResetCodeDialog.</summary>
public class CashHistoryTests
{
    [AvaloniaFact]
    public async Task History_lists_the_movements_of_the_cash_actions_and_a_cash_sale_with_their_totals()
    {
        // Only the session from Setup.StartAsync is needed here; the first element of the pair is
        // discarded.
        var (_, s) = await Setup.StartAsync();
        var unit = await Setup.NewUnitAsync(s, "Pejë 1");
        var cashier = await Setup.NewEmployeeAsync(s, "arkatari", 0, unit);
        // The register view model is built directly with the session, cashier and unit, so its
        // commands post as that cashier, and LoadAsync is awaited before the first command runs.
        var register = new CashRegisterViewModel(s, cashier, unit);
        await register.LoadAsync();
        // The actions run in this order because a deposit is refused until the day is opened;
        // "15,5" uses a decimal comma, and the expected withdrawal total of 15.5 shows it is read
        // that way.
        foreach (var (amount, command) in new[] { ("100", register.OpenDayCommand), ("40", register.DepositCommand), ("15,5", register.WithdrawCommand) })
        {
            register.AmountText = amount;
            await command.ExecuteAsync(null);
            // An empty Error after each command is what tells the test the action was accepted.
            Assert.Equal("", register.Error);
        }
        // The product is keyed by column header strings; its stock of 9 covers the two units sold
        // below.
        await TestApp.Send(s, HttpMethod.Post, "api/products", new { products = new[] { new Dictionary<string, string>
            { ["Kodi"] = "P1", ["Emri"] = "Ujë", ["Cmimi Shitjes"] = "2", ["Barkodi"] = "111", ["TVSH"] = "18%", ["Njesia"] = "Cope", ["Sasia"] = "9" } } });
        (await TestApp.Send(s, HttpMethod.Post, "api/sales/bills", new { unitId = unit, employeeId = (long?)null,
            lines = new[] { new { code = "P1", quantity = 2.0, paymentType = 0, effectivePrice = 4m, effectiveDiscount = 0m } } })).EnsureSuccessStatusCode();

        // Nothing here calls a load method, so resolving the view model starts its loading, and
        // the test polls Rows and Loading.
        var vm = App.Services.GetRequiredService<CashHistoryViewModel>();

        // Four rows: the opening, the deposit, the withdrawal and the cash sale.
        await TestApp.WaitFor(() => vm.Rows.Count == 4 && !vm.Loading);
        // Rows come newest first, the reverse of the order in which the movements were made.
        Assert.Equal(["Shitje", "Tërheqje", "Depozitë", "Hapje"], vm.Rows.Select(r => r.TypeLabel));
        // The sale was posted with a null employeeId and shows a different display name from the
        // cashier's three register actions.
        Assert.Equal(["Pronari", "arkatari"], vm.Rows.Select(r => r.EmployeeDisplay).Distinct());
        // TotalCount counts all four rows, the opening's 100 is in neither deposits nor
        // withdrawals, and the sale adds 4 to the cash-sales total.
        Assert.Equal((4, 40m, 15.5m, 4m), (vm.TotalCount, vm.TotalDeposits, vm.TotalWithdrawals, vm.TotalCashSales));
    }

    [AvaloniaFact]
    public async Task Filters_narrow_the_movements_and_the_totals_and_reset_clears_them()
    {
        var (_, s) = await Setup.StartAsync();
        // Two units, each with its own employee, so picking a unit can be checked against the
        // employee list.
        long a = await Setup.NewUnitAsync(s, "Pejë 1"), b = await Setup.NewUnitAsync(s, "Prizren 1");
        long ea = await Setup.NewEmployeeAsync(s, "anila", 0, a), eb = await Setup.NewEmployeeAsync(s, "besim", 0, b);
        // Unit a gets an opening and one deposit, unit b an opening and two deposits: five
        // movements in all.
        await CashAsync(s, a, ea, "open-day", 100); await CashAsync(s, a, ea, "deposit", 10);
        await CashAsync(s, b, eb, "open-day", 50); await CashAsync(s, b, eb, "deposit", 20); await CashAsync(s, b, eb, "deposit", 30);
        var vm = App.Services.GetRequiredService<CashHistoryViewModel>();
        await TestApp.WaitFor(() => vm.Rows.Count == 5 && !vm.Loading);

        // Selecting a unit narrows Employees to that unit's employees at once, before Generate
        // runs.
        vm.SelectedUnit = vm.Units.Single(u => u.Id == b);
        Assert.Equal(["besim"], vm.Employees.Select(e => e.Username));
        vm.SelectedEmployee = vm.Employees[0];
        vm.SelectedType = vm.MovementTypes.Single(t => t.Value == CashMovementType.Deposit);
        // From and To on the same day still include that day's movements, so equal bounds are
        // inclusive.
        vm.From = vm.To = DateTimeOffset.Now;
        // The filters apply only when GenerateCommand runs; unit b's deposits come back newest
        // first, 30 then 20, for a total of 50.
        await vm.GenerateCommand.ExecuteAsync(null);
        Assert.Equal([30m, 20m], vm.Rows.Select(r => r.Amount));
        Assert.Equal((2, 50m, 0m), (vm.TotalCount, vm.TotalDeposits, vm.TotalWithdrawals));

        // Reset clears the selections, dates, rows and totals and restores the full list of two
        // employees; SelectedType becomes the option whose Value is null rather than null itself.
        await vm.ResetCommand.ExecuteAsync(null);
        Assert.True(vm.SelectedUnit is null && vm.SelectedEmployee is null && vm.SelectedType!.Value is null);
        Assert.Equal((0, 2), (vm.Rows.Count, vm.Employees.Count));
        Assert.Equal((null, null, 0, 0m), (vm.From, vm.To, vm.TotalCount, vm.TotalDeposits));

        // A From date after To makes Generate set an error message instead of loading rows.
        vm.From = DateTimeOffset.Now.AddDays(1);
        vm.To = DateTimeOffset.Now;
        await vm.GenerateCommand.ExecuteAsync(null);
        Assert.Equal("Data 'Nga' nuk mund të jetë pas datës 'Deri'.", vm.Error);
        // With both bounds on tomorrow the range holds no movements, so the totals come back zero.
        vm.To = vm.From;
        await vm.GenerateCommand.ExecuteAsync(null);
        Assert.Equal((0, 0m), (vm.TotalCount, vm.TotalDeposits));
    }

    [AvaloniaFact]
    public async Task History_pages_by_fifty()
    {
        var (_, s) = await Setup.StartAsync();
        var unit = await Setup.NewUnitAsync(s, "Pejë 1");
        // Employee id 0 is passed for these actions; one opening plus fifty deposits makes 51
        // movements, one more than a page.
        await CashAsync(s, unit, 0, "open-day", 1);
        for (var i = 0; i < 50; i++) await CashAsync(s, unit, 0, "deposit", 1);
        var vm = App.Services.GetRequiredService<CashHistoryViewModel>();
        // The first page holds fifty rows, so the page text reports two pages.
        await TestApp.WaitFor(() => vm.Rows.Count == 50 && !vm.Loading);
        Assert.Equal("Faqja 1 nga 2", vm.PageText);

        await vm.NextPageCommand.ExecuteAsync(null);

        // Rows are newest first, so the lone row on page two is the opening, which was posted
        // first.
        Assert.Equal(("Faqja 2 nga 2", CashMovementType.Opening), (vm.PageText, Assert.Single(vm.Rows).Type));
        // TotalDeposits is still 50 on page two, so the totals cover every filtered movement, not
        // just the shown page.
        Assert.Equal(50m, vm.TotalDeposits);
        // On the last page only the previous-page command can run.
        Assert.True(vm.PrevPageCommand.CanExecute(null));
        Assert.False(vm.NextPageCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task A_manager_sees_only_its_units_movements()
    {
        var (_, s) = await Setup.StartAsync();
        long mine = await Setup.NewUnitAsync(s, "Pejë 1"), other = await Setup.NewUnitAsync(s, "Prizren 1");
        // Each unit gets one opening, giving one movement per unit.
        await CashAsync(s, mine, 0, "open-day", 10);
        await CashAsync(s, other, 0, "open-day", 20);
        // The session switches to an employee of the first unit before the view model is resolved,
        // so its first load already runs under that sign-in.
        await Setup.SignInEmployeeAsync(s, "menaxheri", 1, mine);

        var vm = App.Services.GetRequiredService<CashHistoryViewModel>();

        await TestApp.WaitFor(() => vm.TotalCount > 0 && !vm.Loading);
        Assert.False(vm.IsOwner);
        // Only the employee's own unit's movement is listed, and the owner flag is off.
        Assert.Equal(mine, Assert.Single(vm.Rows).UnitId);
    }

    [AvaloniaFact]
    public async Task Reset_codes_list_pages_by_fifty_and_says_when_there_are_none()
    {
        var (_, s) = await Setup.StartAsync();
        // The view is built from App.Services and shown in a window so that its empty-state
        // TextBlock is laid out and its visibility can be read.
        var view = new ResetCodesView(App.Services);
        new Window { Content = view }.Show();
        var vm = (ResetCodesViewModel)view.DataContext!;
        // The empty-state block is found by its text and kept, so the same control can be checked
        // before and after codes exist.
        var empty = view.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == "Nuk u gjetën zerot.");
        await TestApp.WaitFor(() => !vm.Loading);
        Assert.True(empty.IsVisible);

        var unit = await Setup.NewUnitAsync(s, "Pejë 1");
        // 51 distinct codes, 1000 to 1050, one more than a page.
        for (var i = 0; i < 51; i++) await TestApp.Send(s, HttpMethod.Post, "api/reset-codes", new { unitId = unit, code = $"{1000 + i}" });
        // RefreshCommand loads only the first page of fifty.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(50, vm.VisibleCodes.Count);
        // A further LoadAsync appends the next page, bringing the list to all 51.
        await vm.LoadAsync();

        Assert.Equal(51, vm.VisibleCodes.Count);
        Assert.False(empty.IsVisible);
    }

    [AvaloniaFact]
    public async Task A_reset_code_is_added_for_a_unit_and_edited_in_the_dialog()
    {
        var (main, s) = await Setup.StartAsync();
        long a = await Setup.NewUnitAsync(s, "Pejë 1"), b = await Setup.NewUnitAsync(s, "Prizren 1");
        var vm = App.Services.GetRequiredService<ResetCodesViewModel>();
        // The dialog belongs to the main window returned by StartAsync, and the view model's
        // commands show it there.
        var dlg = main.ResetCodeDialog;

        // The command opens the dialog without waiting for it; FillCodeAsync waits until it is
        // visible.
        vm.ShowNewCodeDialogCommand.Execute(null);
        await FillCodeAsync(dlg, a, "1234");
        await TestApp.WaitFor(() => vm.VisibleCodes.Count == 1 && !vm.Loading);
        // Editing reopens the same dialog for the listed code; saving with another unit and code
        // replaces the code, so the count stays at one.
        vm.EditCodeCommand.Execute(vm.VisibleCodes[0]);
        await FillCodeAsync(dlg, b, "5678");

        await TestApp.WaitFor(() => !vm.Loading && vm.VisibleCodes.Count == 1 && vm.VisibleCodes[0].Code == "5678");
        Assert.Equal("Prizren 1", vm.VisibleCodes[0].UnitName);
    }

    [AvaloniaFact]
    public async Task The_reset_code_dialog_shows_the_servers_code_not_found()
    {
        var (main, s) = await Setup.StartAsync();
        var unit = await Setup.NewUnitAsync(s, "Pejë 1");
        var dlg = main.ResetCodeDialog;

        // The id was never created, so the server rejects the save; the show task is kept
        // unawaited because the dialog stays open.
        var saved = dlg.ShowAsync(new BillResetCode { Id = 987654, UnitId = unit, Code = "1" });
        await FillCodeAsync(dlg, unit, "2");

        // The server's not-found message appears in the dialog, and the show task is still not
        // completed.
        await TestApp.WaitFor(() => dlg.ErrorText.IsVisible);
        Assert.Equal("Zeroja nuk u gjet.", dlg.ErrorText.Text);
        Assert.False(saved.IsCompleted);
    }

    /// <summary>Waits for the dialog's unit list, picks the unit, types the code and saves.</summary>
    static async Task FillCodeAsync(ResetCodeDialog dlg, long unitId, string code)
    {
        // The unit combo's items must be present before one can be picked, and an enabled save
        // button marks that.
        await TestApp.WaitFor(() => dlg.IsVisible && dlg.SaveButton.IsEnabled);
        // Single throws if the unit is missing from the combo or listed twice.
        dlg.UnitCombo.SelectedItem = dlg.UnitCombo.Items.Cast<ResetCodeUnitOption>().Single(u => u.Id == unitId);
        dlg.CodeBox.Text = code;
        // The click does not wait for the save; callers wait on the outcome themselves.
        Setup.Click(dlg.SaveButton);
    }

    /// <summary>A cash action on the unit's register through the cash register routes.</summary>
    static async Task CashAsync(SessionService s, long unitId, long employeeId, string action, decimal amount)
    {
        // The register id is looked up on each call from the unit's current register, so every
        // action goes to whichever register is current then.
        var register = await Setup.GetAsync<CashRegisterSummary>(s, $"api/cash-registers/current?unitId={unitId}");
        (await TestApp.Send(s, HttpMethod.Post, $"api/cash-registers/{register.RegisterId}/{action}", new { amount, employeeId })).EnsureSuccessStatusCode();
    }
}
