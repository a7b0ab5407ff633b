/*
 * Runs ReportsViewModel through its bound ReportsView against two bills posted through Shop, then
 * checks counts and totals per filter, the item and bill row modes, date narrowing and a refused
 * request.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Enums;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

public class ReportsTests
{
    /// <summary>
    /// The shop's two bills: besa's in Prizren 1 paid cash (Kafe ×2, Caj ×1: 6.20), and drin's in
    /// Pejë 2 paid by card (Caj ×5 at 10% off: 6.00 gross, 5.40 net).
    /// </summary>
    static async Task<(ReportsView, ReportsViewModel)> TwoBillsAsync(Shop? shop = null)
    {
        // A caller can pass its own shop so it can act on it afterwards; otherwise a new business
        // is made, so these two bills are the only ones.
        shop ??= await Shop.OpenAsync();
        await shop.BillAsync(shop.U1, shop.Manager, PaymentType.Cash, ("K1", 2, 5.00m, 0m), ("K2", 1, 1.20m, 0m));
        await shop.BillAsync(shop.U2, shop.Cashier, PaymentType.Card, ("K2", 5, 5.40m, 10m));
        var view = App.Services.GetRequiredService<ReportsView>();
        new Window { Content = view }.Show();
        var vm = (ReportsViewModel)view.DataContext!;
        // Each filter list holds three entries once loaded; the tests undo an employee or unit
        // choice by picking entry 0.
        await TestApp.WaitFor(() => vm.Employees.Count == 3 && vm.Units.Count == 3);
        return (view, vm);
    }

    static async Task AssertReport(ReportsViewModel vm, int bills, decimal gross, decimal discount, decimal net)
    {
        await vm.Generate();
        Assert.Null(vm.ErrorMessage);
        // Rows stays empty unless ShowItems is set, so the bill count and the listed bills must
        // agree.
        Assert.Equal((bills, bills, 0), (vm.BillCount, vm.Bills.Count, vm.Rows.Count));
        Assert.Equal((gross, discount, net), (vm.GrossTotal, vm.DiscountTotal, vm.NetTotal));
    }

    [AvaloniaFact]
    public async Task Report_counts_and_totals_the_bills_each_filter_keeps_and_clear_resets_dates_and_payment()
    {
        var (_, vm) = await TwoBillsAsync();

        // Gross is 6.20 + 6.00 = 12.20, the discount is only the card bill's 0.60, and net is 6.20
        // + 5.40 = 11.60.
        await AssertReport(vm, 2, 12.20m, 0.60m, 11.60m);
        vm.SelectedPaymentMethod = vm.PaymentMethods.Single(p => p.Value == PaymentType.Card);
        await AssertReport(vm, 1, 6.00m, 0.60m, 5.40m);
        vm.SelectedPaymentMethod = vm.PaymentMethods[0];
        vm.SelectedEmployee = vm.Employees.Single(e => e.Label == "besa");
        await AssertReport(vm, 1, 6.20m, 0m, 6.20m);
        vm.SelectedEmployee = vm.Employees[0];
        vm.SelectedUnit = vm.Units.Single(u => u.Label == "Pejë 2");
        await AssertReport(vm, 1, 6.00m, 0.60m, 5.40m);
        vm.SelectedUnit = vm.Units[0];
        vm.OnlyDiscounted = true;
        await AssertReport(vm, 1, 6.00m, 0.60m, 5.40m);
        vm.OnlyDiscounted = false;
        vm.FromDate = DateTimeOffset.Now.Date.AddDays(1);
        vm.SelectedPaymentMethod = vm.PaymentMethods.Single(p => p.Value == PaymentType.Cash);
        await AssertReport(vm, 0, 0m, 0m, 0m);

        vm.ClearCommand.Execute(null);
        Assert.Null(vm.FromDate);
        // Clearing selects a payment entry whose Value is null, which filters nothing, as the next
        // report's two bills show.
        Assert.Null(vm.SelectedPaymentMethod!.Value);
        await AssertReport(vm, 2, 12.20m, 0.60m, 11.60m);
    }

    [AvaloniaFact]
    public async Task Show_items_lists_one_row_per_sold_line_and_otherwise_one_row_per_bill_in_the_view()
    {
        var (view, vm) = await TwoBillsAsync();
        bool Shows(string text) => view.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == text);
        vm.ShowItems = true;

        await vm.Generate();

        Assert.Empty(vm.Bills);
        // Rows come newest bill first, with unit prices per unit before discount: 5.00 / 2 = 2.5
        // for K1, and 5.40 / 0.9 / 5 = 1.2 for the discounted K2 line.
        Assert.Equal(new[] { ("K2", 5.0, 1.2m, 10m), ("K1", 2.0, 2.5m, 0m), ("K2", 1.0, 1.2m, 0m) },
            vm.Rows.Select(r => (r.ProductCode, r.Quantity, r.UnitPrice, r.DiscountPercent)));
        Assert.Equal((2, 11.60m), (vm.BillCount, vm.NetTotal));
        await TestApp.WaitFor(() => Shows("Kafe") && Shows("111"));

        vm.ShowItems = false;
        await vm.Generate();

        Assert.Empty(vm.Rows);
        Assert.Equal(new[] { ("drin", "Pejë 2", 0.60m, 5.40m), ("besa", "Prizren 1", 0m, 6.20m) },
            vm.Bills.Select(b => (b.EmployeeName, b.UnitName, b.DiscountAmount, b.Total)));
        // Bill rows show the employee, the unit and the label for a bill with no client, and no
        // product names.
        await TestApp.WaitFor(() => Shows("drin") && Shows("Klient Rastesor") && !Shows("Kafe"));
    }

    [AvaloniaFact]
    public async Task From_after_to_is_narrowed_to_the_to_day_before_it_is_sent()
    {
        var (_, vm) = await TwoBillsAsync();
        var today = DateTimeOffset.Now.Date;
        vm.FromDate = today.AddDays(3);
        vm.ToDate = today;

        await AssertReport(vm, 2, 12.20m, 0.60m, 11.60m);
        // The later start date was replaced by the end date's day.
        Assert.Equal(vm.ToDate, vm.FromDate);
    }

    [AvaloniaFact]
    public async Task A_report_the_server_refuses_shows_its_error_and_no_rows_or_totals()
    {
        var shop = await Shop.OpenAsync();
        var (_, vm) = await TwoBillsAsync(shop);
        await AssertReport(vm, 2, 12.20m, 0.60m, 11.60m);
        // The same program session now carries the cashier's token, so the next Generate is
        // refused.
        await shop.SignInAsync("drin");

        await vm.Generate();

        Assert.Contains("403", vm.ErrorMessage);
        // The refusal also clears the bills and totals of the earlier report.
        Assert.Equal((0, 0, 0m), (vm.Bills.Count, vm.BillCount, vm.NetTotal));
    }
}
