/*
 * Tests pay slips from both ends. A slip is created from a POS cart through the new-slip dialog
 * and printed, and slips are listed, filtered, updated, deleted and reprinted through
 * PaySlipsViewModel and PaySlipsView. PayDocs seeds owners, units, products, a manager and slips
 * over HTTP. It points printing at the lp under stubs/printer by putting that folder first on PATH
 * and setting the printer list and job folder in the process environment. LastJobAsync reads that
 * lp's job log back: printer, copies and the PDF's text. SignUpAsync comes before any seeding, and
 * UsePrinterStub before anything that prints.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;
using UglyToad.PdfPig;

namespace SyreLia.Tests;

public class PaySlipTests
{
    /// <summary>
    /// The cart holds A1 twice and B2 once, and the slip prints A1 as one line of 2 × 0.50 = 1.00
    /// and B2 at 4.20, a total of 5.20. A deposit typed as 2,50 prints as 2.50, leaving 5.20 − 2.50
    /// = 2.70. Start and end dates four days apart print as 4 days. Before that, an empty form is
    /// refused on the name, and an end date a day before the start is refused on the date order.
    /// </summary>
    [AvaloniaFact]
    public async Task A_pay_slip_from_POS_is_saved_with_a_new_client_and_printed_in_two_copies()
    {
        var printDir = PayDocs.UsePrinterStub();
        var session = await PayDocs.SignUpAsync();
        await PayDocs.AddProductsAsync(session);
        var (pos, vm) = await PayDocs.OpenPosAsync("A1", "A1", "B2");
        var dialog = pos.NewPaySlipDialog;

        PayDocs.Click(pos, "Fletëpagesë");
        Assert.True(dialog.IsVisible);
        PayDocs.Click(dialog.SaveButton);
        Assert.Equal("Fusha \"Emri\" është e detyrueshme.", dialog.ErrorText.Text);

        PayDocs.FillClient(dialog, "Besnik Gashi");
        PayDocs.FillSlip(dialog, "2,50");
        dialog.EndDatePicker.SelectedDate = new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero);
        PayDocs.Click(dialog.SaveButton);
        Assert.Equal("Data e mbarimit duhet të jetë pas asaj të fillimit.", dialog.ErrorText.Text);

        dialog.EndDatePicker.SelectedDate = new DateTimeOffset(2026, 3, 6, 0, 0, 0, TimeSpan.Zero);
        PayDocs.Click(dialog.SaveButton);
        // A valid save hands over to the POS window's printer dialog.
        await TestApp.WaitFor(() => pos.PrinterDialog.PrintButton.IsEnabled);
        PayDocs.Click(pos.PrinterDialog.PrintButton);
        // Printing closes the slip dialog and empties the cart.
        await TestApp.WaitFor(() => !dialog.IsVisible && vm.Cart.Count == 0);

        // A slip made from POS is printed on the one listed printer in two copies.
        var (printer, copies, text) = await PayDocs.LastJobAsync(printDir);
        Assert.Equal(("PDF", "2"), (printer, copies));
        foreach (var part in new[] { "Besnik Gashi", "Pejë", "Rr. Dardania 4", "044111222 / 049333444", "Uje 0.5L 1.00",
                     "Kafe 250g 4.20", "TOTALI: 5.20 €", "Paradhenie: 2.50 €", "Mbetje: 2.70 €", "4 ditë" })
            Assert.Contains(part, text);
    }

    /// <summary>
    /// Fifty-one clients match the name search. The first page shows 50, and scrolling the results
    /// to the bottom loads the 51st. Picking one fills and locks the name box. After that slip is
    /// saved and printing cancelled, the next slip starts with the name box open. Typing a full new
    /// client over a live search saves a new client. The list returns the newer slip first, and the
    /// earlier one keeps the picked client's id.
    /// </summary>
    [AvaloniaFact]
    public async Task A_client_is_found_by_search_page_by_page_and_the_next_slip_starts_without_it()
    {
        PayDocs.UsePrinterStub();
        var session = await PayDocs.SignUpAsync();
        await PayDocs.AddProductsAsync(session);
        // Names are numbered 00 to 50, two digits each.
        for (var i = 0; i < 51; i++)
            await TestApp.Send(session, HttpMethod.Post, "api/clients", new ClientDto
            {
                Name = $"Besnik {i:00}", Country = "Kosovë", City = "Pejë", PhoneNumber = "04411" + i, UniqueNumber = "U" + i
            });
        var (pos, vm) = await PayDocs.OpenPosAsync("B2");
        var dialog = pos.NewPaySlipDialog;

        PayDocs.Click(pos, "Fletëpagesë");
        dialog.NameBox.Text = "Besnik";
        await TestApp.WaitFor(() => PayDocs.Results(dialog).Count == 50);
        var list = dialog.ResultsList.FindAncestorOfType<ScrollViewer>()!;
        // Moving the offset to the full extent is what loads the next page of results.
        list.Offset = new Avalonia.Vector(0, list.Extent.Height);
        await TestApp.WaitFor(() => PayDocs.Results(dialog).Count == 51);

        var picked = PayDocs.Results(dialog)[3];
        // The result button's Tag carries the client id, kept to check the saved slip.
        var pickedId = (long)picked.Tag!;
        PayDocs.Click(picked);
        Assert.False(dialog.NameBox.IsEnabled);
        Assert.Equal("Besnik 03", dialog.NameBox.Text);
        PayDocs.FillSlip(dialog, "1");
        PayDocs.Click(dialog.SaveButton);
        await TestApp.WaitFor(() => PayDocs.Buttons(pos.PrinterDialog, "Anulo").Any());
        // Cancelling printing still leaves the slip saved, closes the dialog and clears the cart.
        PayDocs.Click(pos.PrinterDialog, "Anulo");
        await TestApp.WaitFor(() => !dialog.IsVisible && vm.Cart.Count == 0);
        // The search popup is closed along with the dialog.
        Assert.False(dialog.ResultsPopup.IsOpen);

        // The next slip searches again, then is saved for a new client, not the one picked before.
        vm.CodeInput = "B2";
        await vm.AddByCodeAsync();
        PayDocs.Click(pos, "Fletëpagesë");
        Assert.True(dialog.NameBox.IsEnabled);
        dialog.NameBox.Text = "Besnik 1";
        // This text matches the ten names numbered 10 to 19 only.
        await TestApp.WaitFor(() => PayDocs.Results(dialog).Count == 10);
        // Filling in a client without picking a result saves a new client.
        PayDocs.FillClient(dialog, "Drita Hoxha");
        PayDocs.FillSlip(dialog, "1");
        PayDocs.Click(dialog.SaveButton);
        await TestApp.WaitFor(() => PayDocs.Buttons(pos.PrinterDialog, "Anulo").Any());
        PayDocs.Click(pos.PrinterDialog, "Anulo");
        await TestApp.WaitFor(() => !dialog.IsVisible);

        var slips = await PayDocs.GetAsync<List<PaySlipListItemDto>>(session, "api/payslips");
        // The newer slip is listed first.
        Assert.Equal(["Drita Hoxha", "Besnik 03"], slips.Select(s => s.ClientName));
        var first = await PayDocs.GetAsync<PaySlipDto>(session, $"api/payslips/{slips[1].Id}");
        Assert.Equal(pickedId, first.Client.Id);
    }

    /// <summary>
    /// Fifty slips go to unit B on one date, and one slip goes to unit A for the manager on a later
    /// date with its status changed. Each filter on its own must narrow the list to that one slip.
    /// Signed in as the manager, a freshly resolved view model lists only the slip of the manager's
    /// unit, and IsManager is set.
    /// </summary>
    [AvaloniaFact]
    public async Task The_list_pages_filters_by_status_text_unit_employee_and_date_and_a_manager_sees_its_unit()
    {
        var session = await PayDocs.SignUpAsync();
        var (unitA, unitB) = await PayDocs.AddUnitsAsync(session);
        var managerId = await PayDocs.AddManagerAsync(session, unitA);
        for (var i = 0; i < 50; i++)
            await PayDocs.AddSlipAsync(session, $"Klient {i}", new DateTime(2026, 1, 10), unitB, null);
        var besnik = await PayDocs.AddSlipAsync(session, "Besnik Gashi", new DateTime(2026, 2, 20), unitA, managerId);
        await TestApp.Send(session, HttpMethod.Patch, $"api/payslips/{besnik}/status", new { status = 1 });

        var vm = App.Services.GetRequiredService<PaySlipsViewModel>();
        await TestApp.WaitFor(() => !vm.Loading && vm.PaySlips.Count == 50 && vm.Units.Count == 2 && vm.Employees.Count == 1);
        // The first page holds 50 of the 51 slips, and LoadAsync fetches the rest.
        await vm.LoadAsync();
        Assert.Equal(51, vm.PaySlips.Count);

        // Clears the filters first so each check applies one filter alone, then waits for the list
        // to settle at one row.
        async Task OnlyBesnik(Action setFilter)
        {
            vm.ClearFiltersCommand.Execute(null);
            setFilter();
            await TestApp.WaitFor(() => !vm.Loading && vm.PaySlips.Count == 1);
            Assert.Equal("Besnik Gashi", vm.PaySlips[0].ClientName);
        }
        await OnlyBesnik(() => vm.SelectedStatus = vm.StatusOptions.Single(o => o.Value == PaySlipStatus.InDelivery));
        await OnlyBesnik(() => vm.SearchQuery = "Besnik");
        await OnlyBesnik(() => vm.SelectedUnit = vm.Units.Single(u => u.Id == unitA));
        await OnlyBesnik(() => vm.SelectedEmployee = vm.Employees[0]);
        // The 50 other slips are dated before this date.
        await OnlyBesnik(() => vm.FromDate = new DateTimeOffset(2026, 2, 1, 0, 0, 0, TimeSpan.Zero));

        var business = session.Session!.BusinessName;
        await session.LogOutAsync();
        // The manager signs in to the same business with the shared Password.
        await session.EmployeeSignIn(business, "drita", PayDocs.Password);
        var managerVm = App.Services.GetRequiredService<PaySlipsViewModel>();
        await TestApp.WaitFor(() => !managerVm.Loading && managerVm.PaySlips.Count == 1);
        Assert.True(managerVm.IsManager);
        Assert.Equal("Besnik Gashi", managerVm.PaySlips[0].ClientName);
        // Logs out so the next test does not start signed in as the manager.
        await session.LogOutAsync();
    }

    /// <summary>
    /// UpdateStatusAsync and DeletePaySlipAsync return null on success and a message otherwise.
    /// After a slip is deleted on the server, a status change on its row fails with a message and
    /// drops the row from the list.
    /// </summary>
    [AvaloniaFact]
    public async Task A_listed_slip_changes_status_and_is_deleted_and_a_slip_gone_from_the_server_leaves_the_list()
    {
        var session = await PayDocs.SignUpAsync();
        var kept = await PayDocs.AddSlipAsync(session, "Arben Krasniqi", new DateTime(2026, 1, 5), null, null);
        var gone = await PayDocs.AddSlipAsync(session, "Blerta Kelmendi", new DateTime(2026, 1, 6), null, null);
        var vm = App.Services.GetRequiredService<PaySlipsViewModel>();
        await TestApp.WaitFor(() => !vm.Loading && vm.PaySlips.Count == 2);
        var keptRow = vm.PaySlips.Single(s => s.Id == kept);
        var goneRow = vm.PaySlips.Single(s => s.Id == gone);

        Assert.Null(await vm.UpdateStatusAsync(keptRow, PaySlipStatus.Finished));
        Assert.Equal(PaySlipStatus.Finished, keptRow.Status);
        Assert.Equal(PaySlipStatus.Finished, (await PayDocs.GetAsync<PaySlipListItemDto>(session, $"api/payslips/{kept}")).Status);

        Assert.Null(await vm.DeletePaySlipAsync(keptRow));
        Assert.Equal(HttpStatusCode.NotFound, (await TestApp.Send(session, HttpMethod.Get, $"api/payslips/{kept}")).StatusCode);

        await TestApp.Send(session, HttpMethod.Delete, $"api/payslips/{gone}");
        Assert.Equal("Fletëpagesa nuk ekziston më.", await vm.UpdateStatusAsync(goneRow, PaySlipStatus.Returned));
        Assert.Empty(vm.PaySlips);
    }

    /// <summary>
    /// A slip printed from the list goes through the main window's printer dialog in a single copy.
    /// The text shows the seeded product at 120.00, the 20.00 deposit, the 100.00 remainder and the
    /// description.
    /// </summary>
    [AvaloniaFact]
    public async Task A_listed_slip_is_printed_in_one_copy_through_the_printer_dialog()
    {
        var printDir = PayDocs.UsePrinterStub();
        var session = await PayDocs.SignUpAsync();
        await PayDocs.AddSlipAsync(session, "Arben Krasniqi", new DateTime(2026, 1, 5), null, null);
        var main = App.Services.GetRequiredService<MainWindow>();
        // Hosts the view in a bare window so its Print button is laid out and can be clicked.
        var window = new Window { Content = App.Services.GetRequiredService<PaySlipsView>() };
        window.Show();

        await TestApp.WaitFor(() => PayDocs.Buttons(window, "Printo").Any());
        PayDocs.Click(window, "Printo");
        await TestApp.WaitFor(() => main.PrinterDialog.PrintButton.IsEnabled);
        PayDocs.Click(main.PrinterDialog.PrintButton);

        var (printer, copies, text) = await PayDocs.LastJobAsync(printDir);
        Assert.Equal(("PDF", "1"), (printer, copies));
        foreach (var part in new[] { "Arben Krasniqi", "Tavolinë druri 120.00", "TOTALI: 120.00 €", "Paradhenie: 20.00 €",
                     "Mbetje: 100.00 €", "Pershkrimi: Ngjyrë arre" })
            Assert.Contains(part, text);
    }
}

/// <summary>Set-up and UI helpers shared by the pay-slip and movement tests.</summary>
static class PayDocs
{
    /// <summary>
    /// Five directories above the test binaries' folder; stubs/printer is looked up under it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    public const string Password = "secret12";
    /// <summary>
    /// Set by SignUpAsync, for a later sign-in together with Password.
    /// </summary>
    public static string Email { get; private set; } = "";

    /// <summary>
    /// Signs up an owner (see TestApp.SignUpOwnerAsync), keeping its e-mail for a later sign-in,
    /// once the program's own start has settled, so that its refresh of a token left by an
    /// earlier test cannot replace the new session's token.
    /// </summary>
    public static async Task<SessionService> SignUpAsync()
    {
        var main = App.Services.GetRequiredService<MainWindow>();
        await TestApp.WaitFor(() => main.MainNav.NavigationStack.Count > 0);
        // A new GUID in the address keeps every sign-up distinct.
        Email = $"owner{Guid.NewGuid():N}@example.com";
        return await TestApp.SignUpOwnerAsync(Password, Email);
    }

    /// <summary>Puts the printer stand-in first on PATH with one printer, and returns its fresh job folder.</summary>
    public static string UsePrinterStub()
    {
        // A new temporary folder per call, so one test never reads another test's job log.
        var dir = Directory.CreateTempSubdirectory("syrelia-print").FullName;
        var stub = Path.Combine(Root, "stubs", "printer");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The folder is prepended only when PATH does not already start with it, so repeated calls
        // don't stack it. ':' is the Unix separator.
        if (!path.StartsWith(stub)) Environment.SetEnvironmentVariable("PATH", stub + ":" + path);
        Environment.SetEnvironmentVariable("SYRELIA_PRINTERS", "PDF");
        Environment.SetEnvironmentVariable("SYRELIA_PRINT_DIR", dir);
        return dir;
    }

    /// <summary>The last job's printer, copies and the text of its PDF, once lp has logged it.</summary>
    public static async Task<(string Printer, string Copies, string Text)> LastJobAsync(string dir)
    {
        var log = Path.Combine(dir, "jobs.log");
        await TestApp.WaitFor(() => File.Exists(log));
        // The last log line splits into at most three parts: printer, copies, then the PDF path,
        // which may itself contain spaces.
        var job = File.ReadAllLines(log)[^1].Split(' ', 3);
        using var pdf = PdfDocument.Open(job[2]);
        // Words from every page joined with single spaces, so fragments like a label followed by
        // an amount match as asserted.
        var text = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        return (job[0], job[1], text);
    }

    /// <summary>
    /// Awaited left to right, so unit A is created before unit B.
    /// </summary>
    public static async Task<(long A, long B)> AddUnitsAsync(SessionService session) =>
        (await AddUnitAsync(session, "Dyqani Qendra", "Prishtinë"), await AddUnitAsync(session, "Depo Jug", "Prizren"));

    public static async Task<long> AddUnitAsync(SessionService session, string name, string city) =>
        (await (await TestApp.Send(session, HttpMethod.Post, "api/units",
            new { id = 0, name, prevName = "", country = "Kosovë", city })).Content.ReadFromJsonAsync<Unit>())!.Id;

    /// <summary>Products A1 (0.50, bought at 0.30) and B2 (4.20), with 60 of each in the given units.</summary>
    public static async Task<(long A1, long B2)> AddProductsAsync(SessionService session, params long[] unitIds)
    {
        // The same keys as Pos.Products, plus a purchase price.
        object Row(string code, string name, string price, string buy, string barcode) => new Dictionary<string, string>
        {
            ["Kodi"] = code, ["Emri"] = name, ["Cmimi Shitjes"] = price, ["Cmimi Blerjes"] = buy, ["Barkodi"] = barcode,
            ["Monedha"] = "EUR", ["TVSH"] = "18%", ["Njesia"] = "Cope",
        };
        await TestApp.Send(session, HttpMethod.Post, "api/products",
            new { products = new[] { Row("A1", "Uje 0.5L", "0.50", "0.30", "3800001"), Row("B2", "Kafe 250g", "4.20", "2.80", "3800002") } });
        var a1 = (await GetAsync<ProductDto>(session, "api/products/A1")).Id;
        var b2 = (await GetAsync<ProductDto>(session, "api/products/B2")).Id;
        // Stock is posted per product and unit, 60 each; with no unit ids, no stock is posted.
        foreach (var unitId in unitIds)
            foreach (var id in new[] { a1, b2 })
                await TestApp.Send(session, HttpMethod.Post, "api/products/unit-stock", new { productId = id, unitId, quantity = 60 });
        return (a1, b2);
    }

    /// <summary>A manager "drita" (password secret12) of the unit; returns its id.</summary>
    public static async Task<long> AddManagerAsync(SessionService session, long unitId)
    {
        await TestApp.Send(session, HttpMethod.Post, "api/employees", new { username = "drita", password = Password, unitId, type = 1 });
        // The id is found by username in the employee list, since the create reply is not read.
        return (await GetAsync<List<Employee>>(session, "api/employees")).Single(e => e.Username == "drita").Id;
    }

    /// <summary>A slip for a new client: one product at 120.00, deposit 20.00, finished five days later.</summary>
    public static async Task<long> AddSlipAsync(SessionService session, string client, DateTime order, long? unitId, long? employeeId)
    {
        // The finish date is five days after the order date, and every slip brings its own new
        // client with the same unique number.
        var response = await TestApp.Send(session, HttpMethod.Post, "api/payslips", new NewPaySlipBody
        {
            Products = [new PaySlipProducts { CodeOrBarcode = "T1", Name = "Tavolinë druri", Price = 120 }],
            OrderDate = order, ExpectedFinishDate = order.AddDays(5), Address = "Rr. Dardania 4", PhoneNumber2 = "049333444",
            Description = "Ngjyrë arre", Deposit = 20, UnitId = unitId, EmployeeId = employeeId,
            NewClient = new ClientDto { Name = client, Country = "Kosovë", City = "Pejë", PhoneNumber = "044111222", UniqueNumber = "123" },
        });
        return (await response.Content.ReadFromJsonAsync<PaySlipDto>())!.Id;
    }

    public static async Task<T> GetAsync<T>(SessionService session, string url) =>
        (await (await TestApp.Send(session, HttpMethod.Get, url)).Content.ReadFromJsonAsync<T>())!;

    /// <summary>Opens the POS window from the menu, with the given codes added to the cart.</summary>
    public static async Task<(POSWindow, POSViewModel)> OpenPosAsync(params string[] codes)
    {
        // Opens POS the way the menu does, and takes the last POS window in the lifetime's list as
        // the newly opened one.
        await App.Services.GetRequiredService<MainViewModel>().SelectNavItemCommand.ExecuteAsync("pos");
        var pos = ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows.OfType<POSWindow>().Last();
        var vm = (POSViewModel)pos.DataContext!;
        foreach (var code in codes)
        {
            vm.CodeInput = code;
            // Codes are added one at a time, each awaited, so repeats land on the cart in order.
            await vm.AddByCodeAsync();
        }
        return (pos, vm);
    }

    public static void FillClient(NewPaySlipDialog d, string name)
    {
        d.NameBox.Text = name;
        d.CountryBox.Text = "Kosovë";
        d.CityBox.Text = "Pejë";
        d.PhoneBox.Text = "044111222";
        d.UniqueNumberBox.Text = "1234567890";
    }

    /// <summary>
    /// Start and end dates are four days apart; the printed slip shows this as the duration.
    /// </summary>
    public static void FillSlip(NewPaySlipDialog d, string deposit)
    {
        d.AddressBox.Text = "Rr. Dardania 4";
        d.PhoneBox2.Text = "049333444";
        d.DescriptionBox.Text = "Porosi";
        d.StartDatePicker.SelectedDate = new DateTimeOffset(2026, 3, 2, 0, 0, 0, TimeSpan.Zero);
        d.EndDatePicker.SelectedDate = new DateTimeOffset(2026, 3, 6, 0, 0, 0, TimeSpan.Zero);
        d.DepositBox.Text = deposit;
    }

    /// <summary>The client buttons the search popup shows, after a layout pass.</summary>
    public static List<Button> Results(NewPaySlipDialog d)
    {
        // Forces a render tick so the list's items are laid out before they are read. Only
        // effectively visible buttons are counted.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        return d.ResultsList.GetVisualDescendants().OfType<Button>().Where(b => b.IsEffectivelyVisible).ToList();
    }

    public static IEnumerable<Button> Buttons(Visual root, string content)
    {
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // Equals compares the content with the string, so buttons with non-string content never
        // match.
        return root.GetVisualDescendants().OfType<Button>().Where(b => Equals(b.Content, content) && b.IsEffectivelyVisible);
    }

    /// <summary>
    /// Clicks the first visible match. First throws if none is shown yet, so callers wait on
    /// Buttons before clicking.
    /// </summary>
    public static void Click(Visual root, string content) => Click(Buttons(root, content).First());

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
