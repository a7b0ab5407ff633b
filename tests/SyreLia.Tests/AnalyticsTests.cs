/*
 * Posts four bills for one shop through the sales API, opens the analytics module through the main
 * view model's navigation, and checks each aggregate it loads against totals worked out from those
 * bills. It then checks that every chart was drawn. BillAsync turns (product, quantity, net)
 * tuples into the request body, so each bill in the test fits on one line. All bills fall on
 * today's date and the current hour, which the revenue and heatmap checks rely on.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Enums;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;


public class AnalyticsTests
{
    [AvaloniaFact]
    public async Task Statistikat_charts_the_bills_made_in_POS()
    {
        // The assertions below expect units named Njesia A, B and C; no bill goes to the third
        // unit, so it becomes the worst unit with 0.
        var shop = await UnitStockTests.Shop.OpenAsync(3);
        // Bills as POSViewModel.CompleteBillAsync posts them: per line the product code, quantity
        // and net total; cash and card amounts only for a combined payment.
        await BillAsync(shop, shop.UnitA, PaymentType.Cash, null, null, (0, 4, 8m), (1, 1, 3m));
        await BillAsync(shop, shop.UnitB, PaymentType.Card, null, null, (1, 2, 6m));
        await BillAsync(shop, shop.UnitA, PaymentType.Combined, 10m, 2m, (2, 1, 5m));
        await BillAsync(shop, shop.UnitB, PaymentType.Cash, null, null, (0, 1, 2m));
        // Taken after the bills are posted; it picks today's revenue bucket and the heatmap cell
        // the bills fall into.
        var now = DateTime.Now;

        var main = App.Services.GetRequiredService<MainViewModel>();
        await main.SelectNavItemCommand.ExecuteAsync("analytics");
        var view = Assert.IsType<AnalyticsView>(main.CurrentModule);
        var vm = (AnalyticsViewModel)view.DataContext!;
        // Heatmap being set while Loading is false is the sign that all the data has come in.
        await TestApp.WaitFor(() => vm.Heatmap != null && !vm.Loading);
        Assert.Equal("", vm.Error);

        var today = vm.Revenue!.Points.Single(p => p.Bucket.Date == now.Date);
        // Cash 16 is 8+3 from the first bill, 2 from the last and 3 of the combined bill's 5. Card
        // 8 is that bill's 2 plus the card bill's 6. So the 10 posted as cash on the combined bill
        // is not what gets counted.
        Assert.Equal((16m, 8m), (today.CashAmount, today.CardAmount));
        Assert.Equal(24m, vm.Revenue.Points.Sum(p => p.CashAmount + p.CardAmount));

        // Unit totals are sums of line nets: A has 11 plus 5, B has 6 plus 2.
        Assert.Equal(("Njesia A", 16m), (vm.Units!.Best.Name, vm.Units.Best.Total));
        Assert.Equal(("Njesia C", 0m), (vm.Units.Worst.Name, vm.Units.Worst.Total));
        Assert.Equal("Njësia më e mirë: Njesia A (16.00)", vm.BestUnitText.Replace(',', '.'));

        // Products rank by quantity, not money: code 0 sold 4+1, code 1 sold 1+2 and code 2 sold
        // 1.
        Assert.Equal(new[] { ("Artikulli 00", 5.0), ("Artikulli 01", 3.0), ("Artikulli 02", 1.0) },
            vm.TopProducts!.Products.Select(p => (p.Name, p.Total)));

        // These count bills, not lines: two cash bills, one card bill and one combined bill.
        Assert.Equal(new[] { (PaymentType.Cash, 2), (PaymentType.Card, 1), (PaymentType.Combined, 1) },
            vm.PaymentTypes!.PaymentTypes.Select(p => (p.PaymentType, p.Total)));

        var heat = vm.Heatmap!;
        // ((int)DayOfWeek + 6) % 7 puts Monday in row 0 and Sunday (0) in row 6; columns start at
        // StartHour. All 24 of revenue lands in this one cell.
        Assert.Equal(24.0, heat.Values[((int)now.DayOfWeek + 6) % 7][now.Hour - heat.StartHour]);
        Assert.Equal(24.0, heat.Values.Sum(day => day.Sum()));

        // Five charts, each drawn from its data.
        Assert.Equal(2, view.RevenuePlot.Plot.GetPlottables().Count());
        Assert.All(new[] { view.UnitsPlot, view.TopProductsPlot, view.PaymentTypesPlot },
            p => Assert.Single(p.Plot.GetPlottables()));
        Assert.NotEmpty(view.HeatmapPlot.Plot.GetPlottables());
    }

    static async Task BillAsync(UnitStockTests.Shop shop, long unitId, PaymentType type, decimal? cash, decimal? card,
        params (int Product, double Quantity, decimal Net)[] lines)
    {
        // The line code is "K" plus the product number in two digits, so product 2 becomes K02;
        // PaymentType repeats the bill's type on every line.
        var response = await TestApp.Send(shop.Session, HttpMethod.Post, "api/sales/bills", new
        {
            ClientId = (long?)null,
            EmployeeId = (long?)null,
            UnitId = (long?)unitId,
            Exported = false,
            CashAmount = cash,
            CardAmount = card,
            Lines = lines.Select(l => new
            {
                Code = $"K{l.Product:00}", Quantity = l.Quantity, PaymentType = type,
                EffectivePrice = l.Net, EffectiveDiscount = 0m
            }).ToList()
        });
        // A rejected bill fails the test here rather than showing up later as a wrong total.
        response.EnsureSuccessStatusCode();
    }
}
