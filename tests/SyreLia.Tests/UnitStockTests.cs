using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

public class UnitStockTests
{
    [AvaloniaFact]
    public async Task The_list_groups_products_with_a_line_per_unit_and_pages_searches_and_refreshes()
    {
        // 51 products fill one page of 50 groups plus a second page with one.
        var shop = await Shop.OpenAsync(51);
        // Product i gets quantity i in unit A. Product 0 also gets 2.5 in unit B, so its total is
        // 0 + 2.5 = 2.5.
        await shop.SetStockAsync(shop.Products.Select((id, i) => (id, shop.UnitA, (decimal)i)).Append((shop.Products[0], shop.UnitB, 2.5m)));

        var vm = App.Services.GetRequiredService<UnitStockViewModel>();
        await TestApp.WaitFor(() => vm.StockGroups.Count == 50 && !vm.IsStockLoading);
        var first = vm.StockGroups[0];
        Assert.Equal("Artikulli 00", first.Name);
        // A unit line with quantity 0 is still listed.
        Assert.Equal(new[] { "Njesia A 0", "Njesia B 2.5" }, first.Units.Select(l => $"{l.UnitName} {l.QuantityText}"));
        Assert.Equal("2.5", first.TotalText);

        await vm.LoadStockAsync();
        Assert.Equal(51, vm.StockGroups.Count);

        // Product 0 goes from 0 to 1 in unit A, so its total becomes 1 + 2.5 = 3.5. Refresh drops
        // back to page 1.
        await shop.SetStockAsync([(shop.Products[0], shop.UnitA, 1m)]);
        await vm.RefreshStockCommand.ExecuteAsync(null);
        Assert.Equal(50, vm.StockGroups.Count);
        Assert.Equal("3.5", vm.StockGroups[0].TotalText);

        // The search reloads by itself, so the test waits for loading to end.
        vm.StockSearch = "Artikulli 07";
        await TestApp.WaitFor(() => vm.StockGroups.Count == 1 && !vm.IsStockLoading);
        Assert.Equal("K07", vm.StockGroups[0].Code);
        vm.StockSearch = "asgjë";
        await TestApp.WaitFor(() => vm.IsStockEmpty);
        Assert.Equal("Nuk u gjet asnjë produkt.", vm.StockEmptyText);
    }

    [AvaloniaFact]
    public async Task Quantities_edited_in_the_list_are_saved_in_batches_and_totals_come_from_the_answer()
    {
        var shop = await Shop.OpenAsync(51);
        // Every product gets 1 in unit A: 51 in all.
        await shop.SetStockAsync(shop.Products.Select(id => (id, shop.UnitA, 1m)));
        var view = App.Services.GetRequiredService<UnitStockView>();
        new Window { Content = view }.Show();
        var vm = (UnitStockViewModel)view.DataContext!;
        await TestApp.WaitFor(() => vm.StockGroups.Count == 50 && !vm.IsStockLoading);
        await vm.LoadStockAsync();

        // The first product's card: its unit line is typed into, and a new line is added for unit B.
        var card = vm.StockGroups[0];
        card.ToggleCommand.Execute(null);
        card.AddLineCommand.Execute(null);
        // The new line offers only the two units this card has no line for yet.
        await TestApp.WaitFor(() => card.Units[1].AvailableUnits.Count == 2);
        card.Units[1].SelectedUnit = card.Units[1].AvailableUnits.Single(u => u.Id == shop.UnitB);
        // A decimal comma is accepted, so "1,5" is saved as 1.5.
        card.Units[1].QuantityText = "1,5";
        TextBox box = null!;
        await TestApp.WaitFor(() => (box = QuantityBoxes(view).FirstOrDefault(b => b.DataContext == card.Units[0])!) != null);
        // A negative quantity marks the box invalid and blocks saving. Running the command anyway
        // must leave the server at 51.
        box.Text = "-1";
        Assert.True(box.Classes.Contains("invalid"));
        Assert.False(vm.CanSave);
        await vm.SaveStockCommand.ExecuteAsync(null);
        Assert.Equal(51m, (await shop.StockAsync()).Sum(g => g.Total));

        box.Text = "7";
        // All 50 other products are set to 2, which sends more than one batch.
        foreach (var other in vm.StockGroups.Skip(1)) other.Units[0].QuantityText = "2";
        // Stock set elsewhere meanwhile: the saved total must be the server's, not the sum on screen.
        await shop.SetStockAsync([(shop.Products[0], shop.UnitC, 10m)]);
        Assert.True(vm.CanSave);
        await vm.SaveStockCommand.ExecuteAsync(null);

        Assert.False(vm.HasPendingChanges);
        // 7 in A + 1.5 in B + 10 in C set on the server = 18.5. Adding up the screen would miss
        // the 10.
        Assert.Equal("18.5", card.TotalText);
        Assert.Equal("2", vm.StockGroups[50].TotalText);
        // The saved new line becomes an ordinary line showing its unit's name.
        Assert.False(card.Units[1].IsNew);
        Assert.Equal("Njesia B", card.Units[1].UnitName);
        var stock = await shop.StockAsync();
        // 18.5 + 50 × 2 = 118.5.
        Assert.Equal(18.5m + 50 * 2, stock.Sum(g => g.Total));

        // A line typed into while a save is on its way stays to be saved.
        vm.StockGroups[1].Units[0].QuantityText = "3";
        var saving = vm.SaveStockCommand.ExecuteAsync(null);
        vm.StockGroups[2].Units[0].QuantityText = "4";
        await saving;
        Assert.True(vm.HasPendingChanges && vm.CanSave);
    }

    [AvaloniaFact]
    public async Task A_spreadsheet_is_linked_to_units_previewed_by_a_dry_run_and_then_imported()
    {
        var shop = await Shop.OpenAsync(3);
        await shop.SetStockAsync([(shop.Products[2], shop.UnitA, 4m)]);
        var main = App.Services.GetRequiredService<MainWindow>();
        var vm = App.Services.GetRequiredService<UnitStockViewModel>();
        var file = Xlsx(
            ["Barcode", "1-Njesia A", "2-Njesia B", "3-Njesia C"],
            ["B00", 5, 3, 9],
            ["B01", "2,5", "", ""],
            ["B02", 4, "", ""],
            ["9999", 1, "", ""],
            ["", 1, "", ""],
            ["B00", 1, 1, 1]);

        PickFile(main, file);
        var picking = vm.SelectFileCommand.ExecuteAsync(null);
        var links = await LinkDialogAsync(main);
        Assert.Equal(new[] { "1-Njesia A", "2-Njesia B", "3-Njesia C" }, links.Rows.Select(r => r.Header));
        links.Rows[0].Selected = links.Options.Single(o => o.Id == shop.UnitA);
        links.Rows[1].Selected = links.Options.Single(o => o.Id == shop.UnitB);
        Continue(main);
        await picking;

        // Column C is left unlinked, so its values are ignored. B00 in A and B plus B01 in A give
        // 3 creates. B02 is already 4 in A, so it is unchanged. The unknown barcode, the empty
        // barcode and the repeated B00 are the 3 skipped lines.
        Assert.True(vm.HasPreview && vm.CanImport);
        Assert.Equal((4, 3, 0, 1, 3), (vm.RowsInFile, vm.ToCreate, vm.ToUpdate, vm.Unchanged, vm.SkippedCount));
        Assert.Equal(new[] { "1-Njesia A  ->  Njesia A", "2-Njesia B  ->  Njesia B" }, vm.MappedColumns);
        Assert.Single(vm.UnmatchedColumns);
        Assert.Contains("9999: produkti nuk u gjet", vm.SkippedLines);

        var importing = vm.ImportCommand.ExecuteAsync(null);
        await TestApp.WaitFor(() => main.ConfirmDialogOverlay.IsVisible);
        Click(main.ConfirmDialogOverlay.ConfirmButton);
        await importing;

        var stock = await shop.StockAsync();
        // By code: K00 is 5 + 3 = 8, so the repeated B00 row's 1s were not applied. K01 is 2.5 and
        // K02 stays 4.
        Assert.Equal(new[] { 8m, 2.5m, 4m }, stock.OrderBy(g => g.Code).Select(g => g.Total));
        Assert.False(vm.HasPreview);
        await TestApp.WaitFor(() => vm.StockGroups.Count == 3);

        // The links are kept: the next file with the same headers opens with them chosen.
        Assert.Equal(shop.UnitB, UnitLinkStore.Load()["2-Njesia B"]);
        var again = vm.SelectFileCommand.ExecuteAsync(null);
        links = await LinkDialogAsync(main);
        Assert.Equal(new long?[] { shop.UnitA, shop.UnitB, null }, links.Rows.Select(r => r.Selected.Id));
        // Closing the link dialog ends the pick and leaves no preview.
        main.OwnedWindows.OfType<LinkUnitsDialog>().Single().Close();
        await again;
        Assert.False(vm.HasPreview);
    }

    [AvaloniaFact]
    public async Task The_dry_run_and_a_cancelled_import_write_nothing()
    {
        var shop = await Shop.OpenAsync(1);
        var main = App.Services.GetRequiredService<MainWindow>();
        var vm = App.Services.GetRequiredService<UnitStockViewModel>();
        // The barcode column may also be headed "Barkodi".
        PickFile(main, Xlsx(["Barkodi", "7-Qendra"], ["B00", 6]));
        var picking = vm.SelectFileCommand.ExecuteAsync(null);
        var links = await LinkDialogAsync(main);
        links.Rows[0].Selected = links.Options.Single(o => o.Id == shop.UnitC);
        Continue(main);
        await picking;
        Assert.Equal(1, vm.ToCreate);
        // The preview is only a dry run, so nothing is stored yet.
        Assert.Empty(await shop.StockAsync());

        var importing = vm.ImportCommand.ExecuteAsync(null);
        await TestApp.WaitFor(() => main.ConfirmDialogOverlay.IsVisible);
        Click(main.ConfirmDialogOverlay.CancelButton);
        await importing;

        Assert.Empty(await shop.StockAsync());
        Assert.True(vm.CanImport);

        // New links whose dry run the server refuses leave nothing to import: here the session
        // moved meanwhile to another business, which has no such unit.
        var changing = vm.ChangeLinksCommand.ExecuteAsync(null);
        links = await LinkDialogAsync(main);
        links.Rows[0].Selected = links.Options.Single(o => o.Id == shop.UnitA);
        // A new owner signs up, which moves the session to a business that lacks unit A.
        await TestApp.SignUpOwnerAsync();
        Continue(main);
        await changing;
        Assert.False(vm.HasPreview || vm.CanImport);
    }

    [AvaloniaFact]
    public void Two_columns_linked_to_one_unit_are_refused()
    {
        // Only ids 1 and 2 are offered. A saved link to 99 is not among them, so that column
        // starts on Skip.
        UnitOption a = new(1, "Qendra"), b = new(2, "Periferia");
        var links = new LinkUnitsViewModel([a, b], ["1-Qendra", "2-Periferia", "3-Tjeter"],
            new Dictionary<string, long> { ["1-Qendra"] = 1, ["3-Tjeter"] = 99 });
        Assert.Equal(new[] { a, UnitOption.Skip, UnitOption.Skip }, links.Rows.Select(r => r.Selected));
        Assert.True(links.CanContinue);
        // The warning names the unit that no column is linked to.
        Assert.Contains("Periferia", links.Warning);

        // Linking one unit to two columns flags both rows and blocks continuing.
        links.Rows[1].Selected = a;
        Assert.False(links.CanContinue);
        Assert.Equal(new[] { true, true, false }, links.Rows.Select(r => r.IsDuplicate));
        Assert.Equal("Një njësi nuk mund të lidhet me më shumë se një kolonë.", links.Warning);
        var dialog = new LinkUnitsDialog(links);
        dialog.Show();
        // While the links clash, the continue button leaves the dialog open.
        Click(dialog, "Vazhdo me kontrollin");
        Assert.True(dialog.IsVisible);

        links.Rows[1].Selected = b;
        Assert.True(links.CanContinue && !links.HasWarning);
        // With no column linked there is nothing to import, so every column maps to null.
        links.Rows[0].Selected = links.Rows[1].Selected = UnitOption.Skip;
        Assert.False(links.CanContinue);
        Assert.Equal(new Dictionary<string, long?> { ["1-Qendra"] = null, ["2-Periferia"] = null, ["3-Tjeter"] = null },
            links.BuildColumnMap());
    }

    [AvaloniaFact]
    public async Task A_new_stock_entry_is_created_for_a_product_and_a_unit()
    {
        var shop = await Shop.OpenAsync(2);
        var main = App.Services.GetRequiredService<MainWindow>();
        var vm = App.Services.GetRequiredService<UnitStockViewModel>();
        var dialog = main.UnitStockDialog;

        async Task FillAsync(string quantity)
        {
            // Each opening loads the units again; the pick is made in the new list.
            var before = dialog.UnitCombo.ItemsSource;
            vm.ToggleStockDialogCommand.Execute(null);
            // Each opening reloads the units into a new list: all 3 of the business's units.
            await TestApp.WaitFor(() => dialog.UnitCombo.ItemsSource != before && dialog.UnitCombo.ItemCount == 3);
            dialog.SearchBox.Text = "Artikulli 01";
            await TestApp.WaitFor(() => dialog.ResultsList.ItemCount == 1);
            dialog.ResultsList.SelectedIndex = 0;
            dialog.UnitCombo.SelectedItem = dialog.UnitCombo.Items.OfType<Unit>().Single(u => u.Id == shop.UnitB);
            dialog.QuantityBox.Text = quantity;
            Click(dialog.SaveButton);
        }

        await FillAsync("1.2345");
        // More than three decimal places is refused in the dialog. Cancel then closes it.
        Assert.Equal("Sasia nuk është e vlefshme (maksimumi 3 shifra pas pikës).", dialog.ErrorText.Text);
        Click(dialog.CancelButton);
        Assert.False(dialog.IsVisible);

        // A decimal comma is accepted, so this stores 4.5.
        await FillAsync("4,5");
        await TestApp.WaitFor(() => !dialog.IsVisible);
        // One notice, though the dialog was opened before.
        await TestApp.WaitFor(() => main.GetVisualDescendants().OfType<NotificationCard>().Any());
        Assert.Single(main.GetVisualDescendants().OfType<NotificationCard>());
        var entry = Assert.Single(await shop.StockAsync());
        Assert.Equal(("K01", 4.5m), (entry.Code, entry.Total));

        await FillAsync("1");
        await TestApp.WaitFor(() => dialog.ErrorText.IsVisible);
        // A second entry for the same product and unit is refused, and the stock stays 4.5.
        Assert.Equal("Ky produkt ka tashmë stok në këtë njësi.", dialog.ErrorText.Text);
        Assert.Equal(4.5m, (await shop.StockAsync()).Single().Total);
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    static IEnumerable<TextBox> QuantityBoxes(Control view) =>
        view.GetVisualDescendants().OfType<TextBox>().Where(b => b.DataContext is UnitStockLine);

    static void Click(Control root, string content) =>
        Click(root.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, content)));

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task<LinkUnitsViewModel> LinkDialogAsync(Window main)
    {
        await TestApp.WaitFor(() => main.OwnedWindows.OfType<LinkUnitsDialog>().Any());
        return (LinkUnitsViewModel)main.OwnedWindows.OfType<LinkUnitsDialog>().Single().DataContext!;
    }

    static void Continue(Window main) => Click(main.OwnedWindows.OfType<LinkUnitsDialog>().Single(), "Vazhdo me kontrollin");

    /// <summary>Writes a first worksheet with the given rows (row 1 = headers) to a temp .xlsx.</summary>
    static string Xlsx(params object[][] rows)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sasite.xlsx");
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Sheet1");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                ws.Cell(r + 1, c + 1).Value = rows[r][c] is int n ? n : (XLCellValue)(string)rows[r][c];
        wb.SaveAs(path);
        return path;
    }

    /// <summary>
    /// The headless platform has no file picker: the window's storage provider is replaced by one
    /// whose picker returns this file, as if the user had chosen it.
    /// </summary>
    static void PickFile(TopLevel top, string path)
    {
        var file = Answering.Make<IStorageFile>(m => m switch
        {
            "get_Path" => new Uri(path), "get_Name" => Path.GetFileName(path), _ => null
        });
        var picker = Answering.Make<IStorageProvider>(m =>
            m == "OpenFilePickerAsync" ? Task.FromResult<IReadOnlyList<IStorageFile>>([file]) : null);
        // TopLevel keeps its provider in this private field, so the field name has to match the
        // Avalonia build in use.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(top, picker);
    }

    /// <summary>An interface whose calls are answered by name.</summary>
    public class Answering : DispatchProxy
    {
        Func<string, object?> _answer = _ => null;
        /// <summary>
        /// Calls the answer does not cover return null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => _answer(method!.Name);

        public static T Make<T>(Func<string, object?> answer) where T : class
        {
            var proxy = Create<T, Answering>();
            ((Answering)(object)proxy)._answer = answer;
            return proxy;
        }
    }

    /// <summary>
    /// A new owner with three units (A, B, C) and products "Artikulli NN" (code KNN, barcode BNN),
    /// made through the stand-in.
    /// </summary>
    internal sealed class Shop
    {
        public required SessionService Session;
        public long UnitA, UnitB, UnitC;
        public List<long> Products = [];

        public static async Task<Shop> OpenAsync(int products)
        {
            // The program's start signs in with the token an earlier test left; sign-up waits for it.
            var main = App.Services.GetRequiredService<MainWindow>();
            main.Show();
            await TestApp.WaitFor(() => main.MainNav.NavigationStack.Count > 0);
            var shop = new Shop { Session = await TestApp.SignUpOwnerAsync() };
            shop.UnitA = await shop.UnitAsync("Njesia A", "Prizren");
            shop.UnitB = await shop.UnitAsync("Njesia B", "Pejë");
            shop.UnitC = await shop.UnitAsync("Njesia C", "Gjakovë");
            var rows = Enumerable.Range(0, products).Select(i => new Dictionary<string, string>
            {
                ["Kodi"] = $"K{i:00}", ["Emri"] = $"Artikulli {i:00}", ["Cmimi Shitjes"] = "1.00", ["Barkodi"] = $"B{i:00}",
                ["TVSH"] = "18%", ["Njesia"] = "Kg", ["Monedha"] = "EUR"
            }).ToList();
            // Products are posted at most 50 rows per request.
            foreach (var chunk in rows.Chunk(50))
                (await TestApp.Send(shop.Session, HttpMethod.Post, "api/products", new { products = chunk })).EnsureSuccessStatusCode();
            var ids = new Dictionary<string, long>();
            // Search pages are read until every code has turned up. Ids are keyed by code because
            // the search order is not relied on.
            for (var page = 1; ids.Count < products; page++)
                foreach (var p in (await (await TestApp.Send(shop.Session, HttpMethod.Get, $"api/products/pos-search?query=Artikulli&page={page}"))
                             .Content.ReadFromJsonAsync<List<ProductDto>>())!)
                    ids[p.Data["Kodi"].ToString()!] = p.Id;
            // Products[i] is the id of product KNN for i = NN.
            shop.Products = Enumerable.Range(0, products).Select(i => ids[$"K{i:00}"]).ToList();
            return shop;
        }

        async Task<long> UnitAsync(string name, string city)
        {
            // An id of 0 with no previous name posts a new unit.
            var res = await TestApp.Send(Session, HttpMethod.Post, "api/units", new { id = 0, name, prevName = "", country = "Kosovë", city });
            return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
        }

        public async Task SetStockAsync(IEnumerable<(long Product, long Unit, decimal Quantity)> items)
        {
            // Stock is sent in batches of at most 50 items.
            foreach (var chunk in items.Chunk(50))
                (await TestApp.Send(Session, HttpMethod.Put, "api/products/unit-stock",
                    new { items = chunk.Select(i => new { productId = i.Product, unitId = i.Unit, quantity = i.Quantity }) }))
                    .EnsureSuccessStatusCode();
        }

        public async Task<List<(string Code, decimal Total)>> StockAsync()
        {
            var all = new List<(string, decimal)>();
            for (var page = 1; ; page++)
            {
                var groups = (await (await TestApp.Send(Session, HttpMethod.Get, $"api/products/unit-stock?page={page}"))
                    .Content.ReadFromJsonAsync<List<JsonElement>>())!;
                all.AddRange(groups.Select(g => (g.GetProperty("code").GetString()!, g.GetProperty("total").GetDecimal())));
                // A page with fewer than 50 groups is the last one. When the total is an exact
                // multiple of 50, this ends only after one further, empty page.
                if (groups.Count < 50) return all;
            }
        }
    }
}
