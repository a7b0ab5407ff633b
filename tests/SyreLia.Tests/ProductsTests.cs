/*
 * Exercises the products module end to end in headless Avalonia: server-driven columns, paging on
 * scroll, search, spreadsheet import of new products and of prices, and the new, edit and delete
 * dialogs. OpenAsync signs up an owner, seeds products over the API, then navigates to the
 * products view and returns the window, view, view model and session. The import commands open a
 * file picker, so PickFile puts a DispatchProxy in place of the window's storage provider, and
 * that proxy hands back a prepared .xlsx or .csv. Checks read the view model, the notification
 * cards on the window, and each product as the server returns it by its code.
 */
using System.Net.Http.Json;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

public class ProductsTests
{
    /// <summary>
    /// Column names of a well-formed import sheet, used as the first row of most test files.
    /// </summary>
    static readonly string[] Header = ["Kodi", "Emri", "Cmimi Shitjes", "Barkodi", "TVSH", "Njesia"];

    [AvaloniaFact]
    public async Task The_list_shows_the_servers_columns_50_a_page_loads_more_on_scroll_and_searches()
    {
        var (_, view, vm, _) = await OpenAsync(async s =>
        {
            // 50 products P00 to P49 in one request, then five more, so the list has one row
            // beyond a page.
            await Seed(s, Enumerable.Range(0, 50).Select(i => P($"P{i:00}", $"Produkt {i:00}")).ToArray());
            var last = P("P50", "Uje i madh");
            // An extra field on only the last product must still become a column of the list.
            last["Ngjyra"] = "blu";
            await Seed(s, [.. Enumerable.Range(51, 4).Select(i => P($"P{i}", $"Produkt {i}")), last]);
        });

        // The six columns from P plus others the server reports make 11; the extra Ngjyra comes
        // last at index 10, and only the first page of 50 is shown.
        Assert.Equal((11, "Pershkrimi", "Ngjyra", 50), (vm.Columns.Count, vm.Columns[3], vm.Columns[10], vm.VisibleProducts.Count));
        // The last seeded product, P50, is the first row; its empty Cells[3] shows as "-".
        Assert.Equal(["P50", "Uje i madh", "1.5", "-"], vm.VisibleProducts[0].Cells[..4]);
        Assert.Equal("blu", vm.VisibleProducts[0].Cells[10]);

        var body = view.FindControl<ScrollViewer>("BodyScrollViewer")!;
        // Waits until the rows are taller than the viewport, or ScrollToEnd would not scroll.
        await TestApp.WaitFor(() => body.Extent.Height > body.Viewport.Height);
        body.ScrollToEnd();
        // Scrolling to the end loads the second page: 50 + 5 = 55.
        await TestApp.WaitFor(() => vm.VisibleProducts.Count == 55 && !vm.Loading);

        // Padded and lower-case, the query still finds only "Uje i madh".
        vm.SearchQuery = " uje ";
        await TestApp.WaitFor(() => vm.VisibleProducts.Count == 1);
        Assert.Equal("P50", vm.VisibleProducts[0].Cells[0]);
        vm.SearchQuery = "";
        // Clearing the search returns to the first page of 50.
        await TestApp.WaitFor(() => vm.VisibleProducts.Count == 50);
    }

    [AvaloniaFact]
    public async Task Import_sends_valid_rows_in_batches_of_50_with_progress_and_reports_skipped_rows()
    {
        var (main, view, vm, s) = await OpenAsync();
        // 60 valid rows with codes K00 to K59.
        var rows = Enumerable.Range(0, 60).Select(i => new object[] { $"K{i:00}", $"Produkt {i}", 1.5, $"38{i:00}", "18%", "Cope" });
        // After the header come 60 rows, a duplicate of K00, and K99 with the unit "Gota"; K99
        // sits in sheet row 1 + 60 + 1 + 1 = 63, the number the report uses.
        PickFile(main, Sheet([Header, .. rows, ["K00", "Dublikate", 1, "3899", "8%", "Kg"], ["K99", "Gote", 1, "3999", "8%", "Gota"]]));
        var progress = new List<string>();
        // Records every UploadProgress value so that the batch steps can be compared in order.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.UploadProgress)) progress.Add(vm.UploadProgress); };

        // Presses the view's import button, found by its text.
        Click(view, "Ngarko");
        await TestApp.WaitFor(() => Notices(main).Contains("Sukses: U ngarkuan 60 produkte. U anashkaluan 1 ekzistuese."));

        Assert.Contains("U anashkaluan 1 rresht jo valide: Rreshti 63: vlere jo valide per 'Njesia'", Notices(main));
        // 61 rows pass the checks (60 plus the duplicate) and go out in batches of 50: 50/61 is
        // 81.97%, shown as 81, then 61/61, then the text clears.
        Assert.Equal(["Duke ngarkuar. 50/61 (81%)", "Duke ngarkuar. 61/61 (100%)", ""], progress);
        await TestApp.WaitFor(() => vm.VisibleProducts.Count == 50);
        // The duplicate was skipped as already existing, so K00 keeps its first name.
        Assert.Equal(["Produkt 0"], await Values(s, "K00", "Emri"));
        // The row with the invalid unit was never sent.
        Assert.Null(await Get(s, "K99"));
    }

    [AvaloniaFact]
    public async Task Import_skips_rows_with_a_blank_required_cell_or_a_value_outside_the_lists_and_a_file_missing_a_column()
    {
        var (main, view, vm, s) = await OpenAsync();
        // Headers differ from Header in name and order and include an extra Sasia column; A1 and
        // A5 are still stored under the expected names.
        PickFile(main, Sheet(
            ["Artikull ID", "Emri", "Cmimi Shitjes", "Barcode", "Tatimi", "NjesiaMatese", "Sasia"],
            ["A1", "Uje", 0.5, "111", 18, "pcs", 3],
            ["A2", "Leng", 1.2, "222", "25%", "Kg", 1],
            ["A3", "Buke", 0.8, "", "8%", "Cope", 2],
            ["A4", "", 1, "444", "8%", "Cope", 1],
            ["A5", "Vaj", 3, "555", "TVSH 8%", "lit", 1.5]));

        // Rows are numbered from the sheet's first row, so A2 to A4 are rows 3 to 5.
        Click(view, "Ngarko");
        await TestApp.WaitFor(() => Notices(main).Contains("Sukses: U ngarkuan 2 produkte."));

        Assert.Contains("U anashkaluan 3 rreshta jo valide: Rreshti 3: vlere jo valide per 'TVSH'\n"
            + "Rreshti 4: mungon kolona 'Barkodi'\nRreshti 5: mungon emri", Notices(main));
        // The number 18 is stored as "18%" and "pcs" as "Cope", and the price as "0.5".
        Assert.Equal(["111", "18%", "Cope", "0.5"], await Values(s, "A1", "Barkodi", "TVSH", "Njesia", "Cmimi Shitjes"));
        // "TVSH 8%" becomes "8%", "lit" becomes "Lit", and the extra Sasia column is kept.
        Assert.Equal(["8%", "Lit", "1.5"], await Values(s, "A5", "TVSH", "Njesia", "Sasia"));

        // A .csv without the TVSH column: every row lacks it and nothing is sent.
        var csv = Path.Combine(TestApp.Home, $"{Guid.NewGuid():N}.csv");
        // The header has no TVSH column, so the one data row, row 2, is rejected.
        File.WriteAllText(csv, "Kodi,Emri,Cmimi Shitjes,Barkodi,Njesia\nC1,Uje,0.5,771,Cope\n");
        PickFile(main, csv);
        // Runs the command directly; the picker proxy set just before hands it the .csv.
        await vm.SelectAndUploadSpreadsheetCommand.ExecuteAsync(null);
        Assert.Contains("U anashkaluan 1 rresht jo valide: Rreshti 2: mungon kolona 'TVSH'", Notices(main));
        // With no valid rows, nothing reaches the server.
        Assert.Null(await Get(s, "C1"));

        // A name with a comma comes quoted, as spreadsheet programs write it.
        File.WriteAllText(csv, "Kodi,\"Emri\",Cmimi Shitjes,Barkodi,TVSH,Njesia\nC2,\"Uje, \"\"i madh\"\"\",0.5,772,18%,Cope\n");
        // Same path, new content: the proxy still points to this file.
        await vm.SelectAndUploadSpreadsheetCommand.ExecuteAsync(null);
        // The quoted field keeps its comma, and its doubled quotes become single ones.
        Assert.Equal(["Uje, \"i madh\"", "772"], await Values(s, "C2", "Emri", "Barkodi"));
    }

    [AvaloniaFact]
    public async Task Price_import_updates_inserts_and_skips_and_reports_the_counts()
    {
        // K1 is seeded at 1.5 and K2 at 2.
        var (main, view, vm, s) = await OpenAsync(s => Seed(s, P("K1", "Uje"), P("K2", "Leng", "2")));
        // K1 has a new price, K2 the same price, K3 is new, and K4 has an empty unit, which is
        // reported as a missing column in sheet row 5.
        PickFile(main, Sheet(Header,
            ["K1", "Uje", 1.75, "BK1", "18%", "Cope"],
            ["K2", "Leng", 2, "BK2", "18%", "Cope"],
            ["K3", "Buke", 0.8, "BK3", "8%", "Cope"],
            ["K4", "Sheqer", 1, "BK4", "8%", ""]));

        Click(view, "Ngarko cmimet e reja");
        // Counts: K1 updated, K3 added, and K2, whose price is unchanged, skipped.
        await TestApp.WaitFor(() => Notices(main).Contains("Sukses: U perditesuan 1, U ngarkuan 1 dhe u anashkaluan 1"));

        Assert.Contains("U anashkaluan 1 rreshta jo valide: Rreshti 5: mungon kolona 'Njesia'", Notices(main));
        Assert.Equal(["1.75"], await Values(s, "K1", "Cmimi Shitjes"));
        Assert.NotNull(await Get(s, "K3"));
        // K1, K2 and the new K3 make 3 rows.
        await TestApp.WaitFor(() => vm.VisibleProducts.Count == 3);
    }

    [AvaloniaFact]
    public async Task New_product_dialog_checks_its_fields_names_a_duplicate_barcode_and_adds_the_product_with_extra_fields()
    {
        var (main, view, vm, s) = await OpenAsync(s => Seed(s, P("K1", "Uje")));
        var dialog = main.NewProductDialog;
        var error = dialog.FindControl<TextBlock>("ErrorText")!;
        Click(view, "Shto produkt");
        await TestApp.WaitFor(() => dialog.IsVisible);

        // An empty form names its first required field, "Kodi".
        Click(dialog, "Ruaj");
        Assert.Equal("Fusha \"Kodi\" është e detyrueshme.", error.Text);
        // A comma decimal, "0,45", is refused as a price.
        Fill(dialog, "K7", "Leng", "0,45", "BK1");
        Click(dialog, "Ruaj");
        Assert.StartsWith("Fusha \"Cmimi Shitjes\" duhet të jetë një numër i vlefshëm", error.Text);
        Field<TextBox>(dialog, "Cmimi Shitjes").Text = "0.45";
        Click(dialog, "+ Shto fushë");
        Click(dialog, "+ Shto fushë");
        (CustomRow(dialog, 0).Key.Text, CustomRow(dialog, 0).Value.Text) = ("Ngjyra", "e kuqe");
        // The second key differs from "Ngjyra" only in case and is still reported as a duplicate.
        CustomRow(dialog, 1).Key.Text = "NGJYRA";
        Click(dialog, "Ruaj");
        Assert.Equal("Fusha \"NGJYRA\" është dublikatë.", error.Text);

        // Removes the second custom row through its own button.
        CustomRow(dialog, 1).Remove.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Click(dialog, "Ruaj");
        // The barcode BK1 is K1's, because P builds barcodes as "B" + code; the server refuses it
        // and the dialog shows the message.
        await TestApp.WaitFor(() => error.Text == "Barkodi \"BK1\" ekziston tashmë.");
        Assert.True(dialog.IsVisible);

        Field<TextBox>(dialog, "Barkodi").Text = "BK7";
        Click(dialog, "Ruaj");
        // The dialog closes and the list holds K1 and K7.
        await TestApp.WaitFor(() => !dialog.IsVisible && vm.VisibleProducts.Count == 2);
        Assert.Contains("Sukses: Produkti u shtua me sukses.", Notices(main));
        // The custom field becomes the last column of the list.
        Assert.Equal("Ngjyra", vm.Columns.Last());
        // The stored product has the normalized price, the currency filled in, the chosen TVSH and
        // unit, and the custom field.
        Assert.Equal(["0.45", "EUR", "18%", "Cope", "e kuqe"], await Values(s, "K7", "Cmimi Shitjes", "Monedha", "TVSH", "Njesia", "Ngjyra"));
    }

    [AvaloniaFact]
    public async Task Edit_dialog_shows_the_servers_columns_and_saves_after_a_rejected_try()
    {
        var (main, view, vm, s) = await OpenAsync(s => Seed(s, P("K1", "Uje")));
        var dialog = main.EditProductDialog;
        var row = vm.VisibleProducts[0];

        await TestApp.WaitFor(() => Buttons(view, "Ndrysho").Any());
        // A real mouse click on the first row's edit button; the button can only be found once the
        // rows are rendered.
        ClickAt(main, Buttons(view, "Ndrysho").First());
        await TestApp.WaitFor(() => dialog.IsVisible);
        // Looks up a dialog field by its column name.
        EditableField F(string name) => dialog.Fields.First(f => f.Name == name);
        // The dialog offers one field per list column, in the same order.
        Assert.Equal(vm.Columns, dialog.Fields.Select(f => f.Name));
        // Pershkrimi is empty, TVSH offers a list of options, and Emri is free text.
        Assert.Equal(("", "Uje", true, false), (F("Pershkrimi").Value, F("Emri").Value, F("TVSH").HasOptions, F("Emri").HasOptions));

        // A blank name is refused by the server, reported as a notice, and the dialog stays open.
        F("Emri").Value = " ";
        Click(dialog, "Ruaj");
        await TestApp.WaitFor(() => Notices(main).Contains("Produkt jo valid: mungon emri") && dialog.IsVisible);

        F("Emri").Value = "Uje i ri";
        F("Pershkrimi").Value = "1 litër";
        F("TVSH").Value = "8%";
        Click(dialog, "Ruaj");
        // row was taken before the edit, so its cells are updated in place.
        await TestApp.WaitFor(() => row.Cells[1] == "Uje i ri");
        Assert.False(dialog.IsVisible);
        // Cells[3] is Pershkrimi, Cells[4] an empty column shown as "-", and Cells[7] TVSH.
        Assert.Equal(["1 litër", "-", "8%"], new[] { row.Cells[3], row.Cells[4], row.Cells[7] });
        Assert.Equal(["Uje i ri", "1 litër", "8%"], await Values(s, "K1", "Emri", "Pershkrimi", "TVSH"));
    }

    [AvaloniaFact]
    public async Task Delete_removes_one_product_and_the_selected_ones_only_after_confirming()
    {
        var (main, view, vm, s) = await OpenAsync(s => Seed(s, P("K1", "Uje"), P("K2", "Leng"), P("K3", "Buke")));
        var confirm = main.ConfirmDialogOverlay;
        // Three checkboxes mean the three rows are rendered.
        await TestApp.WaitFor(() => view.GetVisualDescendants().OfType<CheckBox>().Count() == 3);

        // One product, from the row's context menu.
        var border = view.GetVisualDescendants().OfType<Border>().First(b => b.ContextMenu != null);
        // The menu is opened so that its items get the row as DataContext, which the next wait
        // checks.
        border.ContextMenu!.Open(border);
        var item = (MenuItem)border.ContextMenu.Items[0]!;
        await TestApp.WaitFor(() => item.DataContext is ProductRowDisplay);
        // The first menu item asks for the confirm overlay instead of deleting at once.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        border.ContextMenu.Close();
        await TestApp.WaitFor(() => confirm.IsVisible);
        Click(confirm, "Konfirmo");
        await TestApp.WaitFor(() => vm.VisibleProducts.Count == 2 && !vm.Loading);
        // The first row is the last seeded product, K3.
        Assert.Null(await Get(s, "K3"));

        // The other two, ticked in the list.
        await TestApp.WaitFor(() => view.GetVisualDescendants().OfType<CheckBox>().Count() == 2);
        // Copied to a list before clicking, since clicks can change the tree being walked.
        foreach (var box in view.GetVisualDescendants().OfType<CheckBox>().ToList())
            ClickAt(main, box);
        // Both ticks must reach SelectedProductIds and turn the delete button on.
        await TestApp.WaitFor(() => vm.SelectedProductIds.Count == 2 && vm.DeleteButtonEnabled);
        Click(view, "Fshi te zgjedhurat");
        await TestApp.WaitFor(() => confirm.IsVisible);
        // Cancel leaves both products on screen and on the server.
        Click(confirm, "Anulo");
        Assert.Equal(2, vm.VisibleProducts.Count);
        Assert.NotNull(await Get(s, "K1"));

        Click(view, "Fshi te zgjedhurat");
        await TestApp.WaitFor(() => confirm.IsVisible);
        Click(confirm, "Konfirmo");
        await TestApp.WaitFor(() => vm.VisibleProducts.Count == 0 && !vm.Loading);
        // The success notice carries the number of products deleted.
        Assert.Contains("Sukses: U fshine 2 Produkte", Notices(main));
        Assert.Empty(vm.SelectedProductIds);
        Assert.Null(await Get(s, "K1"));
    }

    // ---- helpers ----

    /// <summary>
    /// Signs up an owner, seeds data, opens the dashboard and "Artikujt" as sign-up and the menu do.
    /// The window is shown after sign-up: a request its dialogs send while signed out would
    /// otherwise answer 401 after the sign-up, refresh the session and send the menu back home.
    /// </summary>
    static async Task<(MainWindow, ProductsView, ProductsViewModel, SessionService)> OpenAsync(
        Func<SessionService, Task>? seed = null)
    {
        var main = App.Services.GetRequiredService<MainWindow>();
        // Waits until the program's start has put a page on the navigation stack.
        await TestApp.WaitFor(() => main.MainNav.NavigationStack.Count > 0);
        var session = await TestApp.SignUpOwnerAsync();
        if (seed != null) await seed(session);
        var mainVm = App.Services.GetRequiredService<MainViewModel>();
        // Replaces the navigation with a dashboard that shares the main view model, which the menu
        // then drives.
        await App.Services.GetRequiredService<INavigation>().ReplaceAsync(new DashboardPage { DataContext = mainVm });
        main.Show();
        // "products" is the key the menu uses for this module; selecting it sets CurrentModule to
        // the ProductsView.
        await mainVm.SelectNavItemCommand.ExecuteAsync("products");
        var view = (ProductsView)mainVm.CurrentModule!;
        var vm = (ProductsViewModel)view.DataContext!;
        // Returns only after the first load has finished and the view is attached.
        await TestApp.WaitFor(() => !vm.Loading && view.IsLoaded);
        return (main, view, vm, session);
    }

    /// <summary>
    /// Builds a product with the six Header fields; the barcode is "B" + code, e.g. "K1" gives
    /// "BK1", and the price defaults to "1.5".
    /// </summary>
    static Dictionary<string, object> P(string code, string name, string price = "1.5") => new()
    {
        ["Kodi"] = code, ["Emri"] = name, ["Cmimi Shitjes"] = price, ["Barkodi"] = "B" + code,
        ["TVSH"] = "18%", ["Njesia"] = "Cope",
    };

    /// <summary>
    /// Sends all the products in one body, {"products": [...]}, and throws on a refused request.
    /// </summary>
    static async Task Seed(SessionService s, params Dictionary<string, object>[] products) =>
        (await TestApp.Send(s, HttpMethod.Post, "api/products", new { products })).EnsureSuccessStatusCode();

    static async Task<Dictionary<string, object>?> Get(SessionService s, string code)
    {
        var response = await TestApp.Send(s, HttpMethod.Get, $"api/products/{code}");
        // Any failed response, such as an unknown code, gives null; otherwise the product's field
        // dictionary.
        return response.IsSuccessStatusCode ? (await response.Content.ReadFromJsonAsync<ProductDto>())!.Data : null;
    }

    static async Task<string?[]> Values(SessionService s, string code, params string[] columns)
    {
        var data = (await Get(s, code))!;
        // Expects the product to exist; each requested column comes back as a string, or null if
        // the product lacks it.
        return columns.Select(c => data.GetValueOrDefault(c)?.ToString()).ToArray();
    }

    /// <summary>Writes an .xlsx with ClosedXML, first row the header.</summary>
    static string Sheet(params object[][] rows)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Artikujt");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        // A random name under TestApp.Home keeps files from different tests apart.
        var path = Path.Combine(TestApp.Home, $"{Guid.NewGuid():N}.xlsx");
        book.SaveAs(path);
        return path;
    }

    /// <summary>
    /// Both import commands open the picker and go on in the same method, and the headless platform
    /// has no picker: the window's storage provider (kept by TopLevel in this field) is replaced by
    /// one whose picker returns the given file.
    /// </summary>
    static void PickFile(TopLevel top, string path)
    {
        // The proxy is typed as IStorageProvider, but its object is a FilePick, which the cast
        // uses to set the path.
        var picker = DispatchProxy.Create<IStorageProvider, FilePick>();
        ((FilePick)(object)picker).Path = path;
        // The private field is set through reflection, so every picker the window opens from then
        // on is the proxy.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(top, picker);
    }

    /// <summary>
    /// One proxy class plays two roles: as a storage provider it answers OpenFilePickerAsync with a
    /// single file, and as that file it answers Path and Name. Any other member throws
    /// NotSupportedException.
    /// </summary>
    public class FilePick : DispatchProxy
    {
        public string Path = "";

        /// <summary>
        /// Properties reach the proxy as their getters, hence "get_Path" and "get_Name"; the
        /// absolute path becomes a file Uri.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IStorageProvider.OpenFilePickerAsync) => Task.FromResult<IReadOnlyList<IStorageFile>>([File()]),
            "get_Path" => new Uri(Path),
            "get_Name" => System.IO.Path.GetFileName(Path),
            _ => throw new NotSupportedException(method.Name),
        };

        IStorageFile File()
        {
            // A second proxy with the same path serves as the picked file.
            var file = Create<IStorageFile, FilePick>();
            ((FilePick)(object)file).Path = Path;
            return file;
        }
    }

    /// <summary>
    /// Reads the notification cards shown in the window as "Title: Message", the form the
    /// assertions use, e.g. "Sukses: ...".
    /// </summary>
    static List<string> Notices(Window w) => w.GetVisualDescendants().OfType<NotificationCard>()
        .Select(c => c.Content).OfType<INotification>().Select(n => $"{n.Title}: {n.Message}").ToList();

    /// <summary>
    /// Searches both the visual and the logical tree, so a button counts if it is found in either;
    /// callers use only the first match.
    /// </summary>
    static IEnumerable<Button> Buttons(Control root, string content) => root.GetVisualDescendants()
        .Concat(root.GetLogicalDescendants().OfType<Visual>()).OfType<Button>().Where(b => b.Content as string == content);

    /// <summary>A mouse click in the middle of the control, scrolled into view first.</summary>
    static void ClickAt(Window w, Control c)
    {
        // Scrolls the control into view and runs layout so that its bounds and position are
        // current before the point is computed.
        c.BringIntoView();
        w.UpdateLayout();
        // The control's centre, in window coordinates; the ! throws if the control has no path to
        // the window.
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
    }

    /// <summary>
    /// Raises Click directly on the first button with this text, with no pointer input, so the
    /// button need not be on screen.
    /// </summary>
    static void Click(Control root, string content) =>
        Buttons(root, content).First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>A fixed row of the new-product dialog: a label above its box.</summary>
    static T Field<T>(Control dialog, string label) => dialog.GetLogicalDescendants().OfType<StackPanel>()
        .Where(p => p.Children.Count == 2 && p.Children[0] is TextBlock t && t.Text == label)
        .Select(p => p.Children[1]).OfType<T>().First();

    static void Fill(NewProductDialog d, string code, string name, string price, string barcode)
    {
        Field<TextBox>(d, "Kodi").Text = code;
        Field<TextBox>(d, "Emri").Text = name;
        Field<TextBox>(d, "Cmimi Shitjes").Text = price;
        Field<TextBox>(d, "Barkodi").Text = barcode;
        // The currency is set here to "EUR", the value the test checks on the saved product.
        Field<TextBox>(d, "Monedha").Text = "EUR";
        // TVSH and Njesia are combo boxes, so one of their listed values is chosen.
        Field<ComboBox>(d, "TVSH").SelectedItem = "18%";
        Field<ComboBox>(d, "Njesia").SelectedItem = "Cope";
    }

    static (TextBox Key, TextBox Value, Button Remove) CustomRow(NewProductDialog d, int i)
    {
        // Row i of CustomFieldsPanel is a Grid holding the key box, the value box and the remove
        // button, in that order.
        var row = (Grid)d.FindControl<StackPanel>("CustomFieldsPanel")!.Children[i];
        return ((TextBox)row.Children[0], (TextBox)row.Children[1], (Button)row.Children[2]);
    }
}
