/*
 * Exercises the sales list, the new-sale dialog, the bills list with its filters, Excel export,
 * the exported tick and bill deletion through view models and views resolved from App.Services,
 * against data that Shop creates for a fresh business in each test. Tests that need dialogs,
 * overlays or notifications first call ShowMainAsync, which signs out and shows MainWindow, before
 * Shop signs a new owner in on the same SessionService. The view models then act as that owner, or
 * as any employee signed in later. Field finds dialog inputs by their label, Tick clicks a
 * checkbox with the mouse, and Until polls the server until a change appears.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using NPOI.HSSF.UserModel;
using SyreLia.Constants;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

public class SalesTests
{
    [AvaloniaFact]
    public async Task Sales_list_shows_each_sold_line_with_the_product_columns_50_a_page_and_refreshes()
    {
        var shop = await Shop.OpenAsync();
        // 50 lines of Caj, then one of Kafe: the 51st line is on page 2.
        await shop.BillAsync(shop.U1, null, PaymentType.Cash,
            [.. Enumerable.Repeat(("K2", 1.0, 1.20m, 0m), 50), ("K1", 2.0, 5.00m, 0m)]);

        var vm = App.Services.GetRequiredService<SalesViewModel>();
        // The first page holds 50 of the 51 lines.
        await TestApp.WaitFor(() => vm.VisibleSales.Count == 50 && !vm.Loading);
        Assert.Equal(new[] { "Nr. Rendor", "Sasia e shitur", "Shitur më", "Lloji Pagesës", "Klienti", "Kodi", "Emri" }, vm.Columns.Take(7));

        // LoadAsync appends the next page, so the 51st line, Kafe ×2, appears at index 50 numbered
        // 51.
        await vm.LoadAsync();
        Assert.Equal(new[] { "51", "2" }, vm.VisibleSales[50].Cells.Take(2));
        // Cells 3 to 6 are payment type, client, code and name; the bill was posted cash and with
        // no client.
        Assert.Equal(new[] { "Para ne dorë", "Klient Rastesor", "K1", "Kafe" }, vm.VisibleSales[50].Cells.Skip(3).Take(4));

        await shop.BillAsync(shop.U1, null, PaymentType.Card, ("K1", 3, 7.50m, 0m));
        // Refresh goes back to page one: 52 lines now exist and 50 are shown, with the newest
        // line, K1 ×3 by card, first and numbered 1.
        await vm.Refresh();
        Assert.Equal(50, vm.VisibleSales.Count);
        Assert.Equal(new[] { "1", "3" }, vm.VisibleSales[0].Cells.Take(2));
        Assert.Equal("Përmes Bankes", vm.VisibleSales[0].Cells[3]);
    }

    [AvaloniaFact]
    public async Task New_sale_looks_the_product_up_by_code_and_saves_it_for_the_chosen_client()
    {
        // The window is shown before Shop signs up, because ShowMainAsync signs out any session it
        // finds and would end the new owner's.
        var main = await ShowMainAsync();
        var shop = await Shop.OpenAsync();
        // The client is created so the dialog's client list can offer it.
        await TestApp.Send(shop.Session, HttpMethod.Post, "api/clients", new
        {
            name = "Klienti A", country = "Kosovë", city = "Prizren", phoneNumber = "044111222", uniqueNumber = "811111111"
        });
        var vm = App.Services.GetRequiredService<SalesViewModel>();

        var saved = await SaveSaleAsync(main, vm, "K1", "3", PaymentType.Card, "Klienti A");

        Assert.Equal("Kafe", saved);
        await vm.Refresh();
        // The business is new, so the saved sale is the only line.
        var row = Assert.Single(vm.VisibleSales).Cells;
        Assert.Equal(new[] { "1", "3" }, row.Take(2));
        Assert.Equal(new[] { "Përmes Bankes", "Klienti A", "K1" }, row.Skip(3).Take(3));
    }

    [AvaloniaFact]
    public async Task A_manager_sees_only_its_units_sales_and_its_new_sale_lands_there()
    {
        var main = await ShowMainAsync();
        var shop = await Shop.OpenAsync();
        await shop.BillAsync(shop.U1, shop.Manager, PaymentType.Cash, ("K2", 1, 1.20m, 0m));
        // This is the other unit's sale, quantity 4, which the manager must not see.
        await shop.BillAsync(shop.U2, shop.Cashier, PaymentType.Cash, ("K2", 4, 4.80m, 0m));
        // The manager signs in on the program's session, so the sales view model resolved next
        // loads as the manager.
        await shop.SignInAsync("besa");

        var vm = App.Services.GetRequiredService<SalesViewModel>();
        await TestApp.WaitFor(() => vm.VisibleSales.Count == 1 && !vm.Loading);
        // Only the line from the manager's own unit, quantity 1, is listed.
        Assert.Equal("1", vm.VisibleSales[0].Cells[1]);

        await SaveSaleAsync(main, vm, "K1", "2", PaymentType.Cash, null);
        await vm.Refresh();
        // Lines come newest first, so the new K1 ×2 sale sits above the earlier K2 ×1; cell 5 is
        // the code column.
        Assert.Equal(new[] { new[] { "2", "K1" }, new[] { "1", "K2" } }, vm.VisibleSales.Select(r => new[] { r.Cells[1], r.Cells[5] }));
    }

    [AvaloniaFact]
    public async Task New_sale_after_the_sign_in_ended_shows_the_failed_lookup_and_the_refused_sale_as_errors()
    {
        var main = await ShowMainAsync();
        // The returned shop is not needed; opening it leaves the program signed in as a new owner
        // before the dialog opens.
        await Shop.OpenAsync();
        var vm = App.Services.GetRequiredService<SalesViewModel>();
        var dialog = main.NewSaleDialog;

        // Not awaited: the task ends only once the dialog is done, so the test keeps it to check
        // completion later.
        var shown = vm.ShowNewSaleFormCommand.ExecuteAsync(null);
        // Signing out after the dialog opened makes both the product lookup and the save fail.
        await App.Services.GetRequiredService<SessionService>().LogOutAsync();
        Field<TextBox>(dialog, SpreadSheetColumns.CodeOrBarcode).Text = "K1";
        await TestApp.WaitFor(() => dialog.ErrorText.Text == "Diqka shkoi gabim.");
        Field<TextBox>(dialog, SpreadSheetColumns.Quantity).Text = "3";
        Field<ComboBox>(dialog, "Mënyra pagesës").SelectedItem = nameof(PaymentType.Cash);
        dialog.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The refused save ends the dialog task and shows a retry message in the main window,
        // never the success one.
        await TestApp.WaitFor(() => shown.IsCompleted && Shows(main, "Diqka shkoi gabim. Provo përsëri."));
        Assert.False(Shows(main, "Shitja u shtua me sukses."));
    }

    [AvaloniaFact]
    public async Task Bills_list_pages_by_50()
    {
        var shop = await Shop.OpenAsync();
        for (var i = 0; i < 51; i++)
            await shop.BillAsync(shop.U1, null, PaymentType.Cash, ("K2", 1, 1.20m, 0m));

        var vm = App.Services.GetRequiredService<BillsViewModel>();
        await TestApp.WaitFor(() => vm.Bills.Count == 50 && !vm.Loading);
        // The second page adds the 51st bill; the next load, past the last page, leaves the count
        // at 51.
        await vm.LoadAsync();
        Assert.Equal(51, vm.Bills.Count);
        await vm.LoadAsync();
        Assert.Equal(51, vm.Bills.Count);
    }

    [AvaloniaFact]
    public async Task Bills_filters_by_employee_unit_exported_and_dates_and_clear_filters_lists_all_again()
    {
        var shop = await Shop.OpenAsync();
        var b1 = await shop.BillAsync(shop.U1, shop.Manager, PaymentType.Cash, ("K1", 1, 2.50m, 0m));
        // Only the cashier's bill, in the second unit and paid by card, is posted as already
        // exported.
        var b2 = await shop.BillAsync(shop.U2, shop.Cashier, PaymentType.Card, exported: true, ("K2", 1, 1.20m, 0m));
        var vm = App.Services.GetRequiredService<BillsViewModel>();
        // Employees and Units hold just the two created entries here; a null selection means no
        // filter, as the following checks show.
        await TestApp.WaitFor(() => vm.Bills.Count == 2 && vm.Employees.Count == 2 && vm.Units.Count == 2 && !vm.Loading);

        // Sets a filter, waits until the reload it starts has finished, and returns the listed
        // bill ids in order.
        async Task<long[]> Listed(Action setFilter)
        {
            setFilter();
            await TestApp.WaitFor(() => !vm.Loading);
            return [.. vm.Bills.Select(b => b.Id)];
        }
        var today = DateTimeOffset.Now.Date;

        Assert.Equal(new[] { b2 }, await Listed(() => vm.SelectedEmployee = vm.Employees.Single(e => e.Username == "drin")));
        Assert.Equal(new[] { b1 }, await Listed(() => { vm.SelectedEmployee = null; vm.SelectedUnit = vm.Units.Single(u => u.Id == shop.U1); }));
        Assert.Equal(new[] { b2 }, await Listed(() => { vm.SelectedUnit = null; vm.ExportFilter = "Të eksportuara"; }));
        Assert.Equal(new[] { b1 }, await Listed(() => vm.ExportFilter = "Të pa eksportuara"));
        // Both bills were made today, so a today-to-today range keeps both, newest first.
        Assert.Equal(new[] { b2, b1 }, await Listed(() => { vm.ExportFilter = "Të gjitha"; vm.FromDate = today; vm.ToDate = today; }));
        Assert.Empty(await Listed(() => vm.FromDate = today.AddDays(1)));
        Assert.Empty(await Listed(() => { vm.FromDate = null; vm.ToDate = today.AddDays(-1); }));

        vm.SelectedEmployee = vm.Employees[0];
        // ClearFiltersCommand resets the employee and the dates, so both bills come back.
        Assert.Equal(new[] { b2, b1 }, await Listed(() => vm.ClearFiltersCommand.Execute(null)));
        Assert.Null(vm.ToDate);
        Assert.Null(vm.SelectedEmployee);
    }

    [AvaloniaFact]
    public async Task Exporting_a_bill_writes_its_lines_into_the_template_in_documents_and_marks_it_exported()
    {
        await ShowMainAsync();
        var shop = await Shop.OpenAsync();
        await shop.BillAsync(shop.U2, shop.Cashier, PaymentType.Card, ("K2", 5, 5.40m, 10m));
        var (view, vm) = ShowBills();
        await TestApp.WaitFor(() => vm.Bills.Count == 1);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SyreLia");
        // Files from earlier tests may already be in the folder, so the new export is found as the
        // one missing from this snapshot.
        var before = Directory.Exists(dir) ? Directory.GetFiles(dir, "Fatura-*.xls") : [];

        Click(view, "Eksporto në Excel");

        await TestApp.WaitFor(() => vm.Bills[0].ExportedToSpreadSheet);
        var file = Assert.Single(Directory.GetFiles(dir, "Fatura-*.xls").Except(before));
        using var book = new HSSFWorkbook(File.OpenRead(file));
        var sheet = book.GetSheetAt(0);
        var row = sheet.GetRow(1);
        // The first line row holds K2's barcode 222, then quantity 5, discount 10, unit price 1.2
        // and the product's VAT of 8.
        Assert.Equal("222", row.GetCell(0).StringCellValue);
        Assert.Equal(new[] { 5, 10, 1.2, 8 }, new[] { 1, 2, 3, 4 }.Select(c => row.GetCell(c).NumericCellValue));
        // The bill has one line, so no row follows it.
        Assert.Null(sheet.GetRow(2));

        // The exported flag is also stored on the server, since a fresh load still shows it.
        await vm.Refresh();
        Assert.True(vm.Bills[0].ExportedToSpreadSheet);
    }

    [AvaloniaFact]
    public async Task Ticking_exported_is_kept_after_a_reload_and_a_tick_the_server_refuses_is_rolled_back()
    {
        var main = await ShowMainAsync();
        var shop = await Shop.OpenAsync();
        var kept = await shop.BillAsync(shop.U1, null, PaymentType.Cash, ("K1", 1, 2.50m, 0m));
        var gone = await shop.BillAsync(shop.U1, null, PaymentType.Cash, ("K2", 1, 1.20m, 0m));
        var (view, vm) = ShowBills();
        await TestApp.WaitFor(() => vm.Bills.Count == 2);
        // The bill is deleted on the server while the list still shows it, so ticking it later
        // gets a refusal.
        await TestApp.Send(shop.Session, HttpMethod.Delete, $"api/sales/bills/{gone}");

        Tick(view, kept);
        // Until polls the server until the kept bill is listed as exported.
        await Until(async () => (await BillsAsync(shop.Session, "api/sales/bills?page=1&exported=true")).Count == 1);
        Tick(view, gone);
        // The refusal is shown in the main window and the tick is undone on the row.
        await TestApp.WaitFor(() => Shows(main, "Fatura nuk ekziston.") && !vm.Bills.Single(b => b.Id == gone).ExportedToSpreadSheet);

        // A view model resolved again loads from the server: only the kept bill remains, still
        // ticked.
        var reloaded = App.Services.GetRequiredService<BillsViewModel>();
        await TestApp.WaitFor(() => reloaded.Bills.Count == 1 && !reloaded.Loading);
        Assert.True(reloaded.Bills[0].ExportedToSpreadSheet);
    }

    [AvaloniaFact]
    public async Task Deleting_a_bill_asks_first_and_the_server_refuses_another_units_bill_to_a_manager()
    {
        var main = await ShowMainAsync();
        var shop = await Shop.OpenAsync();
        var mine = await shop.BillAsync(shop.U1, shop.Manager, PaymentType.Cash, ("K1", 1, 2.50m, 0m));
        var other = await shop.BillAsync(shop.U2, shop.Cashier, PaymentType.Cash, ("K1", 1, 2.50m, 0m));
        await shop.SignInAsync("besa");
        var confirm = main.ConfirmDialogOverlay;

        // Starts the delete, which shows the confirmation overlay before it awaits the answer,
        // then clicks the given button and returns whether the bill was deleted.
        Task<bool> Delete(long id, Button answer)
        {
            var deleting = BillActions.DeleteAsync(new BillListItemDto { Id = id }, true,
                r => shop.Session.FetchWithAuthAsync(r), confirm, main.Notifications!);
            Assert.True(confirm.IsVisible);
            answer.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return deleting;
        }

        // Cancelling deletes nothing, confirming another unit's bill is refused for the manager,
        // and confirming the manager's own bill deletes it.
        Assert.False(await Delete(mine, confirm.CancelButton));
        Assert.False(await Delete(other, confirm.ConfirmButton));
        Assert.True(await Delete(mine, confirm.ConfirmButton));

        // The manager's only bill is gone from its bills list.
        Assert.Empty(await BillsAsync(shop.Session, "api/sales/manager/bills?page=1"));
    }

    static async Task<MainWindow> ShowMainAsync()
    {
        // As on a first start, the window (and the new-sale dialog, which asks for its first clients
        // page once loaded) opens signed out: a login saved by an earlier test is ended first.
        await TestApp.WaitFor(Shop.StartedUp);
        var session = App.Services.GetRequiredService<SessionService>();
        if (session.IsAuthenticated) await session.LogOutAsync();
        var main = App.Services.GetRequiredService<MainWindow>();
        main.Show();
        await TestApp.WaitFor(() => main.NewSaleDialog.IsLoaded);
        return main;
    }

    static (BillsView, BillsViewModel) ShowBills()
    {
        var view = App.Services.GetRequiredService<BillsView>();
        new Window { Content = view, Width = 1800, Height = 900 }.Show();
        return (view, (BillsViewModel)view.DataContext!);
    }

    /// <summary>A user's mouse click on the bill's "exported" box.</summary>
    internal static void Tick(Control view, long bill)
    {
        // Finds the box through the bill bound to it, then takes its centre in window coordinates,
        // since the headless mouse calls work on the window.
        var box = view.GetVisualDescendants().OfType<CheckBox>().Single(b => b.DataContext is BillListItemDto d && d.Id == bill);
        var window = (Window)TopLevel.GetTopLevel(box)!;
        var at = box.TranslatePoint(new Point(box.Bounds.Width / 2, box.Bounds.Height / 2), window)!.Value;
        window.MouseMove(at);
        // Move, press and release at that point make up one click.
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
    }

    /// <summary>
    /// Unlike the check in the reports tests, this one also counts hidden text blocks.
    /// </summary>
    static bool Shows(Visual root, string text) =>
        root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    static async Task<List<BillListItemDto>> BillsAsync(SessionService session, string url) =>
        (await (await TestApp.Send(session, HttpMethod.Get, url)).Content.ReadFromJsonAsync<BillsResponse>())!.Bills;

    /// <summary>Runs the UI thread's jobs until the server-side check holds.</summary>
    static async Task Until(Func<Task<bool>> check)
    {
        // Gives up after 200 tries, each one running the UI thread's jobs and pausing 50 ms, so it
        // waits about ten seconds or more.
        for (var i = 0; !await check(); i++)
        {
            Assert.True(i < 200, "The server never showed the change.");
            await TestApp.WaitFor(() => true);
            await Task.Delay(50);
        }
    }

    static void Click(Control root, string content) =>
        root.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Opens the new-sale dialog from the sales list, fills it as a user would and saves; returns
    /// the product name the code lookup filled in.
    /// </summary>
    static async Task<string?> SaveSaleAsync(MainWindow main, SalesViewModel vm, string code, string quantity,
        PaymentType payment, string? client)
    {
        var dialog = main.NewSaleDialog;
        T Field<T>(string label) where T : Control => SalesTests.Field<T>(dialog, label);

        // Not awaited, as the command's task ends only once the dialog has saved.
        var shown = vm.ShowNewSaleFormCommand.ExecuteAsync(null);
        var clients = Field<ComboBox>("Klienti");
        if (client is not null)
        {
            // The clients list loads in the background, so the test waits until the wanted client
            // is in it.
            await TestApp.WaitFor(() => clients.Items.OfType<ClientDto>().Any(c => c.Name == client));
            clients.SelectedItem = clients.Items.OfType<ClientDto>().First(c => c.Name == client);
        }
        Field<TextBox>(SpreadSheetColumns.CodeOrBarcode).Text = code;
        var name = Field<TextBox>(SpreadSheetColumns.Name);
        // Waits for the code lookup to fill in the name before typing the quantity, as a user
        // would.
        await TestApp.WaitFor(() => !string.IsNullOrEmpty(name.Text));
        Field<TextBox>(SpreadSheetColumns.Quantity).Text = quantity;
        // The payment box lists the enum's names as strings.
        Field<ComboBox>("Mënyra pagesës").SelectedItem = payment.ToString();
        dialog.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The dialog task completes once saving has finished, so the sale exists when the caller
        // refreshes.
        await TestApp.WaitFor(() => shown.IsCompleted);
        return name.Text;
    }

    /// <summary>The new-sale dialog's field under the label.</summary>
    static T Field<T>(NewSaleDialog dialog, string label) where T : Control => (T)dialog.FieldsPanel.Children.OfType<StackPanel>()
        .First(r => r.Children[0] is TextBlock t && t.Text == label).Children[1];
}

/// <summary>
/// A signed-up owner's business, made through the stand-in: units Prizren 1 (U1) and Pejë 2 (U2),
/// manager "besa" in U1 and cashier "drin" in U2, products K1 Kafe (2.50, 18%, barcode 111) and
/// K2 Caj (1.20, 8%, barcode 222); bills are posted with the body POSViewModel.CompleteBillAsync sends.
/// </summary>
sealed class Shop
{
    /// <summary>
    /// This is the program's own SessionService, so signing in here changes who the view models act
    /// as.
    /// </summary>
    public required SessionService Session { get; init; }
    public required string Business { get; init; }
    public long U1 { get; private set; }
    public long U2 { get; private set; }
    public long Manager { get; private set; }
    public long Cashier { get; private set; }

    public static async Task<Shop> OpenAsync()
    {
        // Startup signs in again with the refresh token an earlier test left in the settings file;
        // the new owner signs up once it is done, so that its tokens are the ones kept.
        await TestApp.WaitFor(StartedUp);
        // A new owner and business each time keep each test's data apart from the others'.
        var session = await TestApp.SignUpOwnerAsync();
        var business = session.Session!.BusinessName;
        var shop = new Shop { Session = session, Business = business };
        shop.U1 = (await Post<Unit>(session, "api/units", new { name = "Prizren 1", country = "Kosovë", city = "Prizren" })).Id;
        shop.U2 = (await Post<Unit>(session, "api/units", new { name = "Pejë 2", country = "Kosovë", city = "Pejë" })).Id;
        // Products go in as rows keyed by the spreadsheet column headers, with their values as
        // text.
        await TestApp.Send(session, HttpMethod.Post, "api/products", new
        {
            products = new[]
            {
                new Dictionary<string, string> { ["Kodi"] = "K1", ["Emri"] = "Kafe", ["Cmimi Shitjes"] = "2.50", ["Barkodi"] = "111", ["TVSH"] = "18%", ["Njesia"] = "Cope" },
                new Dictionary<string, string> { ["Kodi"] = "K2", ["Emri"] = "Caj", ["Cmimi Shitjes"] = "1.20", ["Barkodi"] = "222", ["TVSH"] = "8%", ["Njesia"] = "Cope" },
            }
        });
        // Type 1 makes the manager and type 0 the cashier, matching the roles in the summary.
        await TestApp.Send(session, HttpMethod.Post, "api/employees", new { username = "besa", password = "secret12", unitId = shop.U1, type = 1 });
        await TestApp.Send(session, HttpMethod.Post, "api/employees", new { username = "drin", password = "secret12", unitId = shop.U2, type = 0 });
        // The ids are read back from the first employees page, which holds both employees.
        var employees = await (await TestApp.Send(session, HttpMethod.Get, "api/employees?page=1")).Content.ReadFromJsonAsync<List<Employee>>();
        shop.Manager = employees!.Single(e => e.Username == "besa").Id;
        shop.Cashier = employees!.Single(e => e.Username == "drin").Id;
        return shop;
    }

    public Task<long> BillAsync(long unit, long? employee, PaymentType type, params (string Code, double Qty, decimal Net, decimal Discount)[] lines)
        => BillAsync(unit, employee, type, false, lines);

    public async Task<long> BillAsync(long unit, long? employee, PaymentType type, bool exported,
        params (string Code, double Qty, decimal Net, decimal Discount)[] lines)
    {
        // The body has one line per tuple, each carrying the bill's payment type; the server's
        // reply holds the new bill's id.
        var bill = await Post<JsonElement>(Session, "api/sales/bills", new
        {
            ClientId = (long?)null, EmployeeId = employee, UnitId = unit, Exported = exported,
            CashAmount = (decimal?)null, CardAmount = (decimal?)null,
            Lines = lines.Select(l => new
            {
                l.Code, Quantity = l.Qty, PaymentType = type, EffectivePrice = l.Net, EffectiveDiscount = l.Discount
            }).ToList()
        });
        return bill.GetProperty("id").GetInt64();
    }

    /// <summary>Startup ends on the main window's first page, or in the POS window for a cashier.</summary>
    public static bool StartedUp() =>
        App.Services.GetRequiredService<MainWindow>().MainNav.NavigationStack.Count > 0
        || ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow is POSWindow;

    public Task SignInAsync(string employee) => Session.EmployeeSignIn(Business, employee, "secret12");

    static async Task<T> Post<T>(SessionService session, string url, object body)
    {
        var response = await TestApp.Send(session, HttpMethod.Post, url, body);
        // A failed request fails the test with the response body as its message.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
}
