/*
 * Tests goods movements between units. Moving the POS cart to another unit shifts stock and writes
 * an xls file from a template under the Documents folder, and the tests also cover the dialog's
 * refusals, the list's paging and filters, a manager's restricted view, and exporting or ticking
 * movements as exported. PayDocs sets up the business, units, products and POS window. The
 * Movements helpers open the dialog, read per-unit stock from the unit-stock route, read xls rows
 * with NPOI and find the file written since a snapshot of the folder. Tests take Files() before an
 * action and pass it to NewXlsAsync, which polls until a new file can be read.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using NPOI.HSSF.UserModel;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

/// <summary>
/// Movement files are found by comparing the folder against a snapshot, so files left from earlier
/// runs do not disturb the checks.
/// </summary>
public class MovementTests
{
    [AvaloniaFact]
    public async Task A_movement_from_POS_moves_the_stock_and_writes_the_xls_from_the_template()
    {
        var session = await PayDocs.SignUpAsync();
        var (unitA, unitB) = await PayDocs.AddUnitsAsync(session);
        var (a1, b2) = await PayDocs.AddProductsAsync(session, unitA);
        // The POS opens with A1 scanned three times and B2 once, the quantities the movement
        // carries.
        var (pos, vm) = await PayDocs.OpenPosAsync("A1", "A1", "A1", "B2");
        var dialog = pos.NewMovementDialog;
        var files = Movements.Files();

        var units = await Movements.OpenDialogAsync(pos);
        dialog.FromUnitBox.SelectedItem = units.Single(u => u.Id == unitA);
        dialog.ToUnitBox.SelectedItem = units.Single(u => u.Id == unitB);
        PayDocs.Click(dialog.SaveButton);
        // Saving closes the dialog and empties the cart.
        await TestApp.WaitFor(() => !dialog.IsVisible && vm.Cart.Count == 0);

        // Each product began with 60 in unitA; A1 moves 3 (57 + 3) and B2 moves 1 (59 + 1).
        Assert.Equal((57m, 3m), (await Movements.StockAsync(session, a1, unitA), await Movements.StockAsync(session, a1, unitB)));
        Assert.Equal((59m, 1m), (await Movements.StockAsync(session, b2, unitA), await Movements.StockAsync(session, b2, unitB)));
        var (name, rows) = await Movements.NewXlsAsync(files);
        // The name starts with the prefix for this from–to pair, followed by a number.
        Assert.StartsWith("Prishtinë-Prizren-", name);
        // The header row is copied from the template unchanged.
        Assert.Equal(Movements.Rows(Path.Combine(AppContext.BaseDirectory, "Assets", "isoft-movement-template.xls"))[0], rows[0]);
        // One row per cart product: code, name, quantity and price, the price formatted by the
        // current culture.
        Assert.Equal([$"3800001 Uje 0.5L 3 {0.30m}", $"3800002 Kafe 250g 1 {2.80m}"], rows.Skip(1));
    }

    [AvaloniaFact]
    public async Task The_movement_dialog_refuses_the_same_unit_twice_and_an_empty_cart()
    {
        var session = await PayDocs.SignUpAsync();
        var (unitA, unitB) = await PayDocs.AddUnitsAsync(session);
        await PayDocs.AddProductsAsync(session, unitA);
        var (pos, vm) = await PayDocs.OpenPosAsync();
        var dialog = pos.NewMovementDialog;

        // With an empty cart the button sets only the view model's error and leaves the dialog
        // closed.
        PayDocs.Click(pos, "Lëvizje malli");
        Assert.False(dialog.IsVisible);
        Assert.Equal("Shporta eshte e zbrazet", vm.Error);

        vm.CodeInput = "A1";
        await vm.AddByCodeAsync();
        var units = await Movements.OpenDialogAsync(pos);
        dialog.FromUnitBox.SelectedItem = units.Single(u => u.Id == unitA);
        // The same unit on both sides is refused inside the dialog.
        dialog.ToUnitBox.SelectedItem = units.Single(u => u.Id == unitA);
        PayDocs.Click(dialog.SaveButton);
        Assert.Equal("Njësitë duhet të jenë të ndryshme.", dialog.ErrorText.Text);

        dialog.ToUnitBox.SelectedItem = units.Single(u => u.Id == unitB);
        // The cart is emptied after the dialog opened; the save still checks it, and the dialog
        // stays open.
        vm.Cart.Clear();
        PayDocs.Click(dialog.SaveButton);
        Assert.Equal("Shporta është e zbrazët.", dialog.ErrorText.Text);
        Assert.True(dialog.IsVisible);
        // None of the refused saves reached the server.
        Assert.Empty(await PayDocs.GetAsync<List<MovementListItemDto>>(session, "api/movements"));
    }

    [AvaloniaFact]
    public async Task The_list_pages_filters_and_a_manager_moving_from_its_own_unit_sees_only_its_units_movements()
    {
        var session = await PayDocs.SignUpAsync();
        var business = session.Session!.BusinessName;
        var (unitA, unitB) = await PayDocs.AddUnitsAsync(session);
        // A third unit is the destination of the fifty seeded movements.
        var unitC = await PayDocs.AddUnitAsync(session, "Dyqani Jug", "Pejë");
        var (a1, _) = await PayDocs.AddProductsAsync(session, unitA, unitB);
        await PayDocs.AddManagerAsync(session, unitA);
        // Fifty movements from B to C, none leaving from A, so the manager of A should see none of
        // them.
        for (var i = 0; i < 50; i++)
            await TestApp.Send(session, HttpMethod.Post, "api/movements",
                new NewMovementBody { FromUnitId = unitB, ToUnitId = unitC, Products = [new() { ProductId = a1, Quantity = 1 }] });

        // The manager's movement leaves from its own unit, which the dialog fixes.
        await session.LogOutAsync();
        await session.EmployeeSignIn(business, "drita", PayDocs.Password);
        var (pos, posVm) = await PayDocs.OpenPosAsync("B2", "B2");
        var units = await Movements.OpenDialogAsync(pos);
        // The from box is disabled and preset to the manager's unit A.
        Assert.False(pos.NewMovementDialog.FromUnitBox.IsEnabled);
        Assert.Equal(unitA, ((Unit)pos.NewMovementDialog.FromUnitBox.SelectedItem!).Id);
        pos.NewMovementDialog.ToUnitBox.SelectedItem = units.Single(u => u.Id == unitB);
        PayDocs.Click(pos.NewMovementDialog.SaveButton);
        await TestApp.WaitFor(() => posVm.Cart.Count == 0);
        // The POS window is closed before the list view model is resolved.
        pos.Close();

        var managerVm = App.Services.GetRequiredService<MovementsViewModel>();
        // The manager sees only its own movement, whose line shows the product and the quantity 2
        // from the two B2 scans.
        await TestApp.WaitFor(() => !managerVm.Loading && managerVm.Movements.Count == 1);
        Assert.Equal(("drita", "Kafe 250g × 2"), (managerVm.Movements[0].EmployeeName, managerVm.Movements[0].Lines.Single().LineText));

        await session.LogOutAsync();
        await session.SignIn(PayDocs.Email, PayDocs.Password);
        // Back as owner, the first listed movement is taken as the manager's; the PATCH marks it
        // exported so the export filter can single it out.
        var own = (await PayDocs.GetAsync<List<MovementListItemDto>>(session, "api/movements"))[0];
        await TestApp.Send(session, HttpMethod.Patch, $"api/movements/{own.Id}/export");
        var vm = App.Services.GetRequiredService<MovementsViewModel>();
        // The first page holds fifty, and the filter lists have loaded three units and one
        // employee.
        await TestApp.WaitFor(() => !vm.Loading && vm.Movements.Count == 50 && vm.Units.Count == 3 && vm.Employees.Count == 1);
        // LoadAsync appends the remaining movement, giving all 51.
        await vm.LoadAsync();
        Assert.Equal(51, vm.Movements.Count);

        // Filters are cleared before each one is set, so each filter alone must narrow the list to
        // the manager's movement.
        async Task OnlyTheManagers(Action setFilter)
        {
            vm.ClearFiltersCommand.Execute(null);
            setFilter();
            await TestApp.WaitFor(() => !vm.Loading && vm.Movements.Count == 1);
            Assert.Equal("drita", vm.Movements[0].EmployeeName);
        }
        await OnlyTheManagers(() => vm.SelectedExport = vm.ExportOptions.Single(o => o.Value == true));
        await OnlyTheManagers(() => vm.SearchQuery = "Kafe");
        await OnlyTheManagers(() => vm.SelectedFromUnit = vm.Units.Single(u => u.Id == unitA));
        await OnlyTheManagers(() => vm.SelectedToUnit = vm.Units.Single(u => u.Id == unitB));
        await OnlyTheManagers(() => vm.SelectedEmployee = vm.Employees[0]);
        // ToDate of yesterday, with the employee filter still set, leaves nothing.
        vm.ToDate = DateTimeOffset.Now.AddDays(-1);
        await TestApp.WaitFor(() => !vm.Loading && vm.Movements.Count == 0);
    }

    [AvaloniaFact]
    public async Task A_listed_movement_is_exported_to_xls_and_another_is_ticked_as_exported()
    {
        var session = await PayDocs.SignUpAsync();
        var (unitA, unitB) = await PayDocs.AddUnitsAsync(session);
        var (a1, _) = await PayDocs.AddProductsAsync(session, unitA);
        foreach (var quantity in new[] { 4, 5 })
            await TestApp.Send(session, HttpMethod.Post, "api/movements",
                new NewMovementBody { FromUnitId = unitA, ToUnitId = unitB, Products = [new() { ProductId = a1, Quantity = quantity }] });
        // The view is resolved from the container and shown so that its row check boxes are
        // realized.
        var view = App.Services.GetRequiredService<MovementsView>();
        var vm = (MovementsViewModel)view.DataContext!;
        var window = new Window { Content = view };
        window.Show();
        await TestApp.WaitFor(() => !vm.Loading && view.GetVisualDescendants().OfType<CheckBox>().Count() == 2);

        var fours = vm.Movements.Single(m => m.Lines.Single().LineText.EndsWith("× 4"));
        // An earlier export past a gap in the numbering (one was deleted) is kept, not overwritten.
        Directory.CreateDirectory(Movements.Folder);
        // The planted file is numbered two past the current count of matching files, leaving a
        // gap; the export must write a new file and leave this one as it is.
        var earlier = Path.Combine(Movements.Folder, $"Prishtinë-Prizren-{Directory.GetFiles(Movements.Folder, "Prishtinë-Prizren-*").Length + 2}.xls");
        File.WriteAllText(earlier, "earlier export");
        var files = Movements.Files();
        // Exporting the quantity-4 movement sets its Exported flag and writes a file with a single
        // product row.
        await vm.ExportMovementCommand.ExecuteAsync(fours);
        Assert.True(fours.Exported);
        var (_, rows) = await Movements.NewXlsAsync(files);
        Assert.Equal([$"3800001 Uje 0.5L 4 {0.30m}"], rows.Skip(1));
        Assert.Equal("earlier export", File.ReadAllText(earlier));

        // The check box of the other movement, the quantity-5 one.
        var box = view.GetVisualDescendants().OfType<CheckBox>().Single(c => c.DataContext != fours);
        box.Focus();
        box.IsChecked = true;
        // The bound flag turns at once; the server's only once the PATCH is through.
        var exported = 0;
        // Polls the server up to 100 times, 100 ms apart, stopping once both movements come back
        // as exported.
        for (var i = 0; i < 100 && exported < 2; i++)
        {
            await Task.Delay(100);
            exported = (await PayDocs.GetAsync<List<MovementListItemDto>>(session, "api/movements?exported=true")).Count;
        }
        Assert.Equal(2, exported);
    }
}

/// <summary>Helpers of the movement tests.</summary>
static class Movements
{
    /// <summary>Opens the movement dialog from the POS button and waits for its units.</summary>
    public static async Task<List<Unit>> OpenDialogAsync(POSWindow pos)
    {
        PayDocs.Click(pos, "Lëvizje malli");
        var dialog = pos.NewMovementDialog;
        // More than one item in the from box means the units have loaded.
        await TestApp.WaitFor(() => dialog.FromUnitBox.ItemCount > 1 && dialog.SaveButton.IsEnabled);
        return dialog.FromUnitBox.Items.Cast<Unit>().ToList();
    }

    /// <summary>
    /// Reads page 1 of the unit-stock route and sums the product's quantity entries for the unit,
    /// giving 0 when the unit has none; Single throws if the product is not on that page.
    /// </summary>
    public static async Task<decimal> StockAsync(SessionService session, long productId, long unitId)
    {
        var rows = await PayDocs.GetAsync<JsonElement>(session, "api/products/unit-stock?page=1");
        return rows.EnumerateArray().Single(r => r.GetProperty("productId").GetInt64() == productId).GetProperty("units")
            .EnumerateArray().Where(u => u.GetProperty("unitId").GetInt64() == unitId).Sum(u => u.GetProperty("quantity").GetDecimal());
    }

    /// <summary>
    /// The folder the movement files are written to, under the user's Documents folder.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SyreLia", "Levizjet");

    /// <summary>
    /// LastRowNum is zero-based, hence the + 1; each row's cells are joined with single spaces.
    /// </summary>
    public static string[] Rows(string file)
    {
        using var book = new HSSFWorkbook(File.OpenRead(file));
        var sheet = book.GetSheetAt(0);
        return Enumerable.Range(0, sheet.LastRowNum + 1)
            .Select(r => string.Join(" ", sheet.GetRow(r).Cells.Select(c => c.ToString()))).ToArray();
    }

    /// <summary>
    /// A missing folder gives an empty array, so a snapshot taken before the first export still
    /// works.
    /// </summary>
    public static string[] Files() => Directory.Exists(Folder) ? Directory.GetFiles(Folder) : [];

    /// <summary>The name of the movement file written since <paramref name="before"/>, and its rows of space-joined cells.</summary>
    public static async Task<(string Name, string[] Rows)> NewXlsAsync(string[] before)
    {
        string[]? rows = null;
        string? file = null;
        await TestApp.WaitFor(() =>
        {
            file = Files().Except(before).FirstOrDefault();
            if (file is null) return false;
            // A new file may still be open for writing, so a failed read counts as not ready and
            // the poll tries again.
            try
            {
                rows = Rows(file);
                return true;
            }
            catch (Exception) { return false; }
        });
        // Once the wait succeeds, both the file and its rows have been set.
        return (Path.GetFileName(file!), rows!);
    }
}
