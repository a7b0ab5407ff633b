/*
 * Drives the POS window headlessly against a freshly signed-up business. Each test seeds units,
 * products, stock, clients or employees over HTTP through the Pos helpers. It then opens the
 * window from the service container and acts through the view model, or by raising clicks and key
 * events on its controls. Results are checked on screen and by reading bills and unit stock back
 * from the server. Pos.SignUpAsync comes first, and OpenAsync only after the seeding, because the
 * window loads clients and bills as it opens. Most UI steps finish later, so TestApp.WaitFor polls
 * for their effect.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using NPOI.HSSF.UserModel;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

/// <summary>Issue 15 (selling in the POS window) and the POS bill tests of issue 4.</summary>
public class POSTests
{
    /// <summary>
    /// Fifty-five B products share the search text, so the results arrive as a first page of 50,
    /// and loading more brings the other 5. A1 alone is found by its text with its unit stock, and
    /// by its barcode through Enter. An unknown code leaves the cart untouched.
    /// </summary>
    [AvaloniaFact]
    public async Task Products_are_found_by_text_page_by_page_or_by_code_with_Enter_with_their_unit_stock()
    {
        var s = await Pos.SignUpAsync();
        var shop = await Pos.Unit(s, "Qendra");
        // Products sends at most 50 rows per request, so these 55 items go out as two calls of 50
        // and 5.
        await Pos.Products(s, Enumerable.Range(1, 55).Select(i => ($"B{i:00}", "1.00", "Cope")).ToArray());
        await Pos.Products(s, ("A1", "0.50", "Cope"));
        await Pos.Stock(s, shop, ("A1", 7));
        var (w, vm) = await Pos.OpenAsync();

        vm.ProductSearchText = "Produkt B";
        await TestApp.WaitFor(() => vm.IsProductSearchOpen && vm.ProductSearchResults.Count == 50);
        await vm.LoadMoreSearchResultsAsync(); // what scrolling to the end of the results does
        Assert.Equal(55, vm.ProductSearchResults.Count);
        vm.ProductSearchText = "Produkt A1";
        await TestApp.WaitFor(() => vm.ProductSearchResults is [{ Code: "A1" }]);
        // Only A1 got stock in the shop, and UnitStock reports the 7 set for it there.
        Assert.Equal(7, vm.ProductSearchResults[0].UnitStock);

        // Products gives each item the barcode "38" plus its code, so this reaches A1 through the
        // code box and Enter key rather than the view model.
        await Pos.Enter(w, "38A1"); // the barcode
        await TestApp.WaitFor(() => vm.Cart.Count == 1);
        Assert.Equal("Produkt A1", vm.Cart[0].Name);
        // An unknown code only sets the error, so the cart still holds just the A1 line.
        await Pos.Enter(w, "NOPE");
        await TestApp.WaitFor(() => vm.Error == "Produkti nuk u gjet");
        Assert.Single(vm.Cart);
    }

    /// <summary>
    /// Worked totals: A1 is 4 × 2.50 = 10.00, less 10% = 9.00. A2 at quantity 1.5 with a line value
    /// of 9.60 gets a price of 9.60 / 1.5 = 6.40, and the two lines come to 18.60. A fixed invoice
    /// discount of 3.60 brings this to 15.00. Paying 12 in cash and 5 by card is 17, so 2.00 is
    /// change, and the server stores cash 10 and card 5. Shop stock falls from 10 to 6 and from 5
    /// to 3.5.
    /// </summary>
    [AvaloniaFact]
    public async Task A_bill_with_line_and_invoice_discounts_and_combined_payment_reaches_the_server_with_the_shown_total_and_takes_the_unit_stock()
    {
        var s = await Pos.SignUpAsync();
        var shop = await Pos.Unit(s, "Qendra");
        // A second unit means the owner is asked which unit the sale belongs to when paying.
        await Pos.Unit(s, "Jugu");
        await Pos.Products(s, ("A1", "2.50", "Cope"), ("A2", "6.00", "Kg"));
        await Pos.Stock(s, shop, ("A1", 10), ("A2", 5));
        var (w, vm) = await Pos.OpenAsync();
        await Pos.Add(vm, "A1");
        await Pos.Add(vm, "A2");
        var (a, b) = (vm.Cart[0], vm.Cart[1]);

        a.QuantityText = "1.5"; // "Cope" takes whole numbers only
        Assert.Equal("Njësia \"Cope\" pranon vetëm numra të plotë", a.QuantityError);
        a.QuantityText = "4";
        a.DiscountPercentText = "10"; // 9.00
        b.QuantityText = "1.5";
        b.ValueText = "9.60"; // the price follows: 6.40
        Assert.Equal(6.4, b.Price, 6);
        Assert.Equal(18.60, vm.Total);

        // With two units and the owner signed in, paying first shows the unit picker, then the
        // payment dialog.
        Pos.Click(w, "Paguaj");
        var units = w.SelectUnitDialogOverlay;
        await TestApp.WaitFor(() => units.IsVisible);
        units.UnitList.SelectedItem = units.UnitList.Items.OfType<Unit>().Single(u => u.Id == shop);
        Pos.Click(units.ConfirmButton);
        var pay = w.PaymentDialogOverlay;
        await TestApp.WaitFor(() => pay.IsVisible);
        pay.PaymentCombo.SelectedItem = pay.PaymentCombo.Items.OfType<ComboBoxItem>().Single(i => (PaymentType)i.Tag! == PaymentType.Combined);
        pay.DiscountCombo.SelectedIndex = 2; // a fixed amount
        pay.DiscountBox.Text = "3.60";
        pay.CashPartBox.Text = "12";
        pay.CardPartBox.Text = "5";
        // Waits until the dialog has accepted the typed discount and split before confirming.
        await TestApp.WaitFor(() => pay.ConfirmButton.IsEnabled);
        Assert.Equal($"{2m:0.00} €", pay.CombinedChangeText.Text);
        // Read before confirming, to compare the shown total with the stored one.
        var shown = pay.TotalText.Text;
        Pos.Click(pay.ConfirmButton);
        await TestApp.WaitFor(() => vm.Cart.Count == 0);

        // The business has this one bill only, so index 0 is it.
        var bill = (await Pos.Get(s, "api/sales/bills")).GetProperty("bills")[0];
        Assert.Equal($"{15m:0.00} €", shown);
        Assert.Equal(15m, bill.GetProperty("total").GetDecimal());
        Assert.Equal(10m, bill.GetProperty("cashAmount").GetDecimal());
        Assert.Equal(5m, bill.GetProperty("cardAmount").GetDecimal());
        Assert.Equal(6m, await Pos.StockOf(s, "A1", shop));
        Assert.Equal(3.5m, await Pos.StockOf(s, "A2", shop));
    }

    /// <summary>
    /// The regular employee cannot delete bills, so removing a cart line asks for the unit's reset
    /// code. A wrong code shows an error and keeps the line, and the right one completes the
    /// removal. Billing 3 against a stock of 2 is then refused: CompleteBillAsync returns false,
    /// the reason appears as a notification and the cart is kept.
    /// </summary>
    [AvaloniaFact]
    public async Task A_regular_employee_needs_a_valid_reset_code_to_remove_a_line_and_a_bill_over_the_stock_is_refused()
    {
        var s = await Pos.SignUpAsync();
        var shop = await Pos.Unit(s, "Qendra");
        await Pos.Products(s, ("A1", "1.00", "Cope"));
        await Pos.Stock(s, shop, ("A1", 2));
        // The code is created while the owner is still the signed-in user, before SignInEmployee
        // switches to the employee.
        await TestApp.Send(s, HttpMethod.Post, "api/reset-codes", new { unitId = shop, code = "4321" });
        await Pos.SignInEmployee(s, shop);
        var (w, vm) = await Pos.OpenAsync();
        Assert.False(vm.CanDeleteBills);
        await Pos.Add(vm, "A1");

        // Not awaited yet: the removal waits on the code overlay and finishes only once a correct
        // code is confirmed.
        var removing = vm.RemoveLineCommand.ExecuteAsync(vm.Cart[0]);
        var code = w.ResetCodeVerifyOverlay;
        await TestApp.WaitFor(() => code.IsVisible);
        code.CodeBox.Text = "1111";
        Pos.Click(code.ConfirmButton);
        await TestApp.WaitFor(() => code.ErrorText.IsVisible);
        Assert.Equal("Kodi është i gabuar.", code.ErrorText.Text);
        Assert.Single(vm.Cart);
        code.CodeBox.Text = "4321";
        Pos.Click(code.ConfirmButton);
        await removing;
        Assert.Empty(vm.Cart);

        await Pos.Add(vm, "A1");
        vm.Cart[0].QuantityText = "3";
        Assert.False(await vm.CompleteBillAsync(PaymentType.Card));
        await TestApp.WaitFor(() => Pos.Notices(w).Contains("Sasia për \"Produkt A1\" tejkalon gjendjen"));
        Assert.Single(vm.Cart);
    }

    /// <summary>
    /// Fifty-five clients give the client drop-down two pages: the walk-in client plus 50, then 5
    /// more. The selected client and cart belong to each invoice tab. Invoice 1 gets the last
    /// client and A1, and invoice 2 gets the first client and A1. Billing invoice 1 while switching
    /// to invoice 2 must leave invoice 2 as it was. Invoice 1 must be reset to an empty cart with
    /// the walk-in client, id 0. The bill then carries the employee and the employee's unit without
    /// a unit being picked, though the business has two.
    /// </summary>
    [AvaloniaFact]
    public async Task The_owner_picks_a_client_page_by_page_and_an_identified_employee_sells_in_their_unit()
    {
        var s = await Pos.SignUpAsync();
        var shop = await Pos.Unit(s, "Qendra");
        await Pos.Unit(s, "Jugu");
        await Pos.Products(s, ("A1", "1.00", "Cope"));
        for (var i = 1; i <= 55; i++)
            await TestApp.Send(s, HttpMethod.Post, "api/clients", new { name = $"Klienti {i}", code = "", country = "Kosovë", city = "Pejë", email = "", phoneNumber = "044", uniqueNumber = $"81{i}" });
        // An employee of the shop only, so the employee's unit can be told apart from the second
        // unit.
        await TestApp.Send(s, HttpMethod.Post, "api/employees", new { username = "besa", password = "besa1234", unitId = shop, type = 0 });
        var (w, vm) = await Pos.OpenAsync();

        await TestApp.WaitFor(() => vm.Clients.Count == 51); // the walk-in client and the first page
        await vm.LoadClientsAsync(); // what scrolling to the end of the drop-down does
        Assert.Equal(56, vm.Clients.Count);
        vm.SelectedClient = vm.Clients[^1];

        Pos.Click(w, "Identifikimi i punonjësit");
        await TestApp.WaitFor(() => w.OwnedWindows.OfType<EmployeeLoginWindow>().Any());
        var login = w.OwnedWindows.OfType<EmployeeLoginWindow>().Single();
        login.UsernameBox.Text = "besa";
        login.PasswordBox.Text = "nope";
        Pos.Click(login, "Identifikohu");
        // A wrong password shows the error in the login window, which stays open for the second
        // try.
        await TestApp.WaitFor(() => login.ErrorText.Text == "Fjalëkalimi është i gabuar.");
        login.PasswordBox.Text = "besa1234";
        Pos.Click(login, "Identifikohu");
        await TestApp.WaitFor(() => vm.IsEmployeeLoggedIn);
        // Signing the employee in sets the POS unit to the employee's unit.
        Assert.Equal(shop, vm.UnitId);

        vm.SelectInvoiceCommand.Execute("2");
        await Pos.Add(vm, "A1");
        vm.SelectedClient = vm.Clients[1];
        vm.SelectInvoiceCommand.Execute("1");
        await Pos.Add(vm, "A1");
        var billing = vm.CompleteBillAsync(PaymentType.Card); // no unit to pick: the employee's
        vm.SelectInvoiceCommand.Execute("2"); // while the bill is on its way: this invoice stays
        Assert.True(await billing);
        Assert.Equal((1, "Klienti 1"), (vm.Cart.Count, vm.SelectedClient?.Name));
        vm.SelectInvoiceCommand.Execute("1");
        // Id 0 is the walk-in client the list starts with.
        Assert.Equal((0, 0L), (vm.Cart.Count, vm.SelectedClient!.Id));
        var bill = (await Pos.Get(s, "api/sales/bills")).GetProperty("bills")[0];
        Assert.Equal("Klienti 55", bill.GetProperty("clientName").GetString());
        Assert.Equal("besa", bill.GetProperty("employeeName").GetString());
        Assert.Equal("Qendra", bill.GetProperty("unitName").GetString());
    }

    /// <summary>
    /// F12 on the window writes the cart to an .xls file in the SyreLia documents folder. The file
    /// is found as the one added by the key press, and its second row's first cell holds A1's
    /// barcode. The exported mark then travels to the server with the bill.
    /// </summary>
    [AvaloniaFact]
    public async Task F12_exports_the_cart_to_xls_and_the_bill_is_stored_as_exported()
    {
        var s = await Pos.SignUpAsync();
        await Pos.Unit(s, "Qendra");
        await Pos.Products(s, ("A1", "1.00", "Cope"));
        var (w, vm) = await Pos.OpenAsync();
        await Pos.Add(vm, "A1");
        // Files already present are excluded, so exports left by earlier runs don't matter.
        var before = Pos.Exports();

        w.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F12 });
        await TestApp.WaitFor(() => vm.IsCartExported);
        var file = Assert.Single(Pos.Exports().Except(before));
        using (var book = new HSSFWorkbook(File.OpenRead(file)))
            Assert.Equal("38A1", book.GetSheet("Sheet1").GetRow(1).GetCell(0).StringCellValue);

        Pos.Click(w, "Paguaj");
        var pay = w.PaymentDialogOverlay;
        // Paying with one unit skips the unit picker, so the payment dialog is the first overlay.
        await TestApp.WaitFor(() => pay.IsVisible); // a single unit is taken without asking
        // 5 covers the 1.00 total.
        pay.AmountBox.Text = "5";
        await TestApp.WaitFor(() => pay.ConfirmButton.IsEnabled);
        Pos.Click(pay.ConfirmButton);
        await TestApp.WaitFor(() => vm.Cart.Count == 0);
        var bill = (await Pos.Get(s, "api/sales/bills")).GetProperty("bills")[0];
        Assert.True(bill.GetProperty("exportedToSpreadSheet").GetBoolean());
    }

    /// <summary>
    /// Completes a bill, deletes it on the server, then ticks its exported box in the bill list.
    /// The server's refusal must appear once, and the tick must be undone. Undoing it must not send
    /// a second request, which would raise a second notice.
    /// </summary>
    [AvaloniaFact]
    public async Task An_exported_tick_the_server_refuses_is_rolled_back_without_being_sent_again()
    {
        var s = await Pos.SignUpAsync();
        var shop = await Pos.Unit(s, "Qendra");
        await Pos.Products(s, ("A1", "1.00", "Cope"));
        await Pos.Stock(s, shop, ("A1", 1));
        var (w, vm) = await Pos.OpenAsync();
        await Pos.Add(vm, "A1");
        Assert.True(await vm.CompleteBillAsync(PaymentType.Card, unitId: shop));
        vm.SelectInvoiceCommand.Execute("list");
        // A checkbox with a width means the row for the bill has been laid out before it is
        // ticked.
        await TestApp.WaitFor(() => vm.Bills.Count == 1 && !vm.BillsLoading
            && w.GetVisualDescendants().OfType<CheckBox>().Any(b => b.DataContext == vm.Bills[0] && b.Bounds.Width > 0));
        await TestApp.Send(s, HttpMethod.Delete, $"api/sales/bills/{vm.Bills[0].Id}");

        SalesTests.Tick(w, vm.Bills[0].Id);
        await TestApp.WaitFor(() => Pos.Notices(w).Contains("Fatura nuk ekziston."));
        await Task.Delay(500); // time for a PATCH the rollback would send
        await TestApp.WaitFor(() => true);
        // Exactly one notice: a rollback that patched the server again would add another.
        Assert.Single(Pos.Notices(w), "Fatura nuk ekziston.");
        Assert.False(vm.Bills[0].ExportedToSpreadSheet);
    }
}

/// <summary>
/// Data for the POS and cash tests, written to the stand-in as the other screens would, and the
/// POS window opened as the program opens it.
/// </summary>
static class Pos
{
    /// <summary>
    /// Signs up a new owner once the program's start is done: a session left signed in by an
    /// earlier test is refreshed there and would otherwise replace the new one.
    /// </summary>
    public static async Task<SessionService> SignUpAsync()
    {
        var main = App.Services.GetRequiredService<MainWindow>();
        await TestApp.WaitFor(() => main.NewSaleDialog.Session is not null);
        return await TestApp.SignUpOwnerAsync();
    }

    public static async Task<long> Unit(SessionService s, string name)
    {
        // A new unit is sent with id 0, and the server's id is read from the JSON reply.
        var r = await TestApp.Send(s, HttpMethod.Post, "api/units", new { id = 0, name, prevName = "", country = "Kosovë", city = "Prishtinë" });
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
    }

    /// <summary>Products named "Produkt CODE" with barcode "38CODE".</summary>
    public static async Task Products(SessionService s, params (string Code, string Price, string Unit)[] items)
    {
        // Chunks of at most 50 rows per request. A refused import throws through
        // EnsureSuccessStatusCode.
        foreach (var chunk in items.Chunk(50))
            (await TestApp.Send(s, HttpMethod.Post, "api/products", new
            {
                products = chunk.Select(p => new Dictionary<string, string>
                {
                    ["Kodi"] = p.Code, ["Emri"] = "Produkt " + p.Code, ["Cmimi Shitjes"] = p.Price, ["Barkodi"] = "38" + p.Code,
                    ["Monedha"] = "EUR", ["TVSH"] = "18%", ["Njesia"] = p.Unit
                })
            })).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Each code's product id is fetched with a GET first, then all rows go out in a single PUT
    /// that sets the quantity per unit.
    /// </summary>
    public static async Task Stock(SessionService s, long unitId, params (string Code, decimal Quantity)[] items)
    {
        var rows = new List<object>();
        foreach (var (code, quantity) in items)
            rows.Add(new { productId = (await Get(s, "api/products/" + code)).GetProperty("id").GetInt64(), unitId, quantity });
        (await TestApp.Send(s, HttpMethod.Put, "api/products/unit-stock", new { items = rows })).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Takes the first product of the stock search for the code, and within it the single entry for
    /// the unit. Single throws if that unit has no entry.
    /// </summary>
    public static async Task<decimal> StockOf(SessionService s, string code, long unitId) =>
        (await Get(s, "api/products/unit-stock/search?query=" + code + "&page=1"))[0].GetProperty("units").EnumerateArray()
            .Single(u => u.GetProperty("unitId").GetInt64() == unitId).GetProperty("quantity").GetDecimal();

    /// <summary>A regular employee of the unit ("besa"), then signed in in the owner's place.</summary>
    public static async Task SignInEmployee(SessionService s, long unitId)
    {
        (await TestApp.Send(s, HttpMethod.Post, "api/employees", new { username = "besa", password = "besa1234", unitId, type = 0 }))
            .EnsureSuccessStatusCode();
        // Signs in under the owner's business name with the employee's credentials.
        await s.EmployeeSignIn(s.Session!.BusinessName, "besa", "besa1234");
    }

    public static async Task<JsonElement> Get(SessionService s, string url) =>
        await (await TestApp.Send(s, HttpMethod.Get, url)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// The window comes from the service container and must be shown before its view model is read.
    /// Waiting for clients and for the bill list to finish loading keeps tests from acting on a
    /// half-loaded window.
    /// </summary>
    public static async Task<(POSWindow, POSViewModel)> OpenAsync()
    {
        var w = App.Services.GetRequiredService<POSWindow>();
        w.Show();
        var vm = (POSViewModel)w.DataContext!;
        await TestApp.WaitFor(() => vm.Clients.Count > 0 && !vm.BillsLoading);
        return (w, vm);
    }

    /// <summary>
    /// Uses the add command directly, bypassing the code box and its key handling.
    /// </summary>
    public static async Task Add(POSViewModel vm, string code)
    {
        vm.CodeInput = code;
        await vm.AddByCodeCommand.ExecuteAsync(null);
    }

    /// <summary>Types a code in the code box and presses Enter.</summary>
    public static Task Enter(POSWindow w, string code)
    {
        w.CodeInputBox.Text = code;
        w.CodeInputBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // Only raises the key event, and whatever lookup it starts finishes later, so callers wait
        // for its effect themselves.
        return Task.CompletedTask;
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Takes the first logical-tree button whose content is exactly this string, optionally bound
    /// to dataContext. First throws if none matches.
    /// </summary>
    public static void Click(Control root, string content, object? dataContext = null) =>
        Click(root.GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content as string == content && (dataContext is null || b.DataContext == dataContext)));

    /// <summary>The messages of the notifications the window shows.</summary>
    public static List<string> Notices(Window w) =>
        w.GetVisualDescendants().OfType<NotificationCard>().Select(c => (c.Content as Notification)?.Message ?? "").ToList();

    /// <summary>
    /// Lists the .xls files in the SyreLia folder under the user's documents, or none while that
    /// folder does not exist.
    /// </summary>
    public static string[] Exports()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SyreLia");
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xls") : [];
    }
}
