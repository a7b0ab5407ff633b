/*
 * Manages per-unit stock quantities for products in three flows that share one view model. The
 * stock list loads 50-item pages from the server with a debounced search, and a versioned request
 * counter drops responses a newer request has overtaken. A product search popup adds products to
 * the list, and edited quantity lines are collected in _edited and saved in 50-item PUT batches.
 * Spreadsheet import parses the first worksheet off the UI thread, asks the user to link each
 * quantity column to a unit, and sends every row as dry-run batches whose summed totals become the
 * preview. The real import then resends the same _rows and _columnMap, which stay in place between
 * preview and import until ResetPreview clears them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.Views;

namespace SyreLia.ViewModels;

public partial class UnitStockViewModel : ObservableObject
{
    /// <summary>
    /// Rows per import or save request, and the page-size threshold for paging: a stock or search
    /// page with fewer than 50 items marks the last page.
    /// </summary>
    private const int BatchSize = 50;
    /// <summary>
    /// Caps how many skip messages are listed. SkippedCount still holds the full number, and the
    /// rest collapse into one summary line.
    /// </summary>
    private const int MaxSkippedLinesShown = 200;
    /// <summary>
    /// The same endpoint serves both the dry run and the real import; only the dryRun flag in the
    /// payload differs.
    /// </summary>
    private const string ImportEndpoint = "api/products/unit-stock/import";

    private readonly SessionService _session;
    private readonly LookupService _lookup;
    /// <summary>
    /// Supplies the storage provider, clipboard, notification manager, confirm overlay and the
    /// owner window for dialogs.
    /// </summary>
    private readonly MainWindow _mainWindow;

    // Columns under these exact headers are the stock quantities, one per unit
    // (e.g. "2-Njesia Gjakove"). They are resolved to real units by the Link Units
    // dialog — nothing here matches a unit by its name.
    private static readonly Regex QuantityHeaderRx = new(@"^\s*\d+\s*-\s*\S", RegexOptions.Compiled);
    /// <summary>
    /// Compared against NormalizeHeader output, so " Bar-Code " and "BARKODI" both identify the
    /// barcode column.
    /// </summary>
    private static readonly HashSet<string> BarcodeHeaders = new() { "barcode", "barkodi" };

    /// <summary>
    /// Parsed rows kept between preview and import. Null means no file is loaded, and ImportAsync
    /// and ChangeLinksAsync then return at once.
    /// </summary>
    private List<ImportRow>? _rows;
    /// <summary>
    /// Quantity headers in sheet column order, offered to the Link Units dialog.
    /// </summary>
    private List<string> _quantityHeaders = [];
    /// <summary>
    /// Messages for rows dropped while parsing. They are listed before the skips the server
    /// reports.
    /// </summary>
    private List<string> _localSkipped = [];
    /// <summary>
    /// Maps each quantity header to a unit id, or to null when left unlinked. The whole map goes
    /// with every batch and is replaced only when the dialog is confirmed.
    /// </summary>
    private Dictionary<string, long?> _columnMap = [];
    /// <summary>
    /// Unit id to display name, filled by LinkUnitsAsync and read by ApplyPreview to label mapped
    /// columns.
    /// </summary>
    private Dictionary<long, string> _unitNames = [];
    /// <summary>
    /// Busy blocks import, link changes and saving, so the computed flags are re-announced whenever
    /// it flips.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanImport), nameof(CanChangeLinks), nameof(CanSave))]
    private bool isBusy;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanImport), nameof(CanChangeLinks))]
    private bool hasPreview;

    /// <summary>
    /// CanImport needs ToCreate + ToUpdate &gt; 0, so a preview where every row is unchanged or
    /// skipped cannot be imported.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanImport))]
    private int toCreate;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanImport))]
    private int toUpdate;
    [ObservableProperty]
    private int unchanged;
    [ObservableProperty]
    private int skippedCount;
    [ObservableProperty]
    private int rowsInFile;
    [ObservableProperty]
    private string fileName = string.Empty;
    [ObservableProperty]
    private string progress = string.Empty;

    /// <summary>
    /// True while _edited holds at least one line; it drives CanSave.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private bool hasPendingChanges;

    [ObservableProperty]
    private bool isStockLoading;
    [ObservableProperty]
    private bool isStockEmpty;
    [ObservableProperty]
    private string stockError = string.Empty;

    public ObservableCollection<string> MappedColumns { get; } = [];
    public ObservableCollection<string> UnmatchedColumns { get; } = [];
    public ObservableCollection<string> SkippedLines { get; } = [];

    /// <summary>
    /// One group per product. Groups added from the product search are inserted at the top.
    /// </summary>
    public ObservableCollection<UnitStockGroup> StockGroups { get; } = [];

    public bool CanImport => HasPreview && !IsBusy && ToCreate + ToUpdate > 0;
    public bool CanChangeLinks => HasPreview && !IsBusy;

    [ObservableProperty]
    private string stockSearch = string.Empty;

    /// <summary>
    /// Starts loading the first stock page without awaiting it; LoadStockPageAsync catches its own
    /// failures and reports them through StockError.
    /// </summary>
    public UnitStockViewModel(SessionService session, LookupService lookup, MainWindow mainWindow)
    {
        _session = session;
        _lookup = lookup;
        _mainWindow = mainWindow;
        _ = ReloadStockAsync();
    }

    /// <summary>
    /// Each change cancels the pending delay, so only a value that stays unchanged for 500 ms
    /// triggers a reload.
    /// </summary>
    partial void OnStockSearchChanged(string value)
    {
        _stockSearchCts?.Cancel();
        _stockSearchCts = new CancellationTokenSource();
        _ = DebouncedStockSearchAsync(_stockSearchCts.Token);
    }

    /// <summary>
    /// Keyed on the query that produced the current list rather than the live text box, so the
    /// empty message matches what was searched. ReloadStockAsync raises its change.
    /// </summary>
    public string StockEmptyText =>
        _activeStockQuery.Length == 0
            ? "Nuk ka sasi të ngarkuara ende."
            : "Nuk u gjet asnjë produkt.";

    private async Task DebouncedStockSearchAsync(CancellationToken token)
    {
        try
        {
            // A cancelled delay throws OperationCanceledException, which the empty catch below
            // absorbs, so superseded keystrokes end here.
            await Task.Delay(500, token);
            // Don't reload if the debounced value is already the active search.
            if (StockSearch.Trim() == _activeStockQuery) return;
            await ReloadStockAsync();
        }
        catch (OperationCanceledException) { }
    }
    private CancellationTokenSource? _stockSearchCts;
    /// <summary>
    /// Incremented for every stock page request. A response continues only while its captured
    /// version is still current, so a reload started during an append wins.
    /// </summary>
    private int _stockVersion;

    [ObservableProperty] private bool isProductSearchOpen;
    [ObservableProperty] private bool isProductSearchLoading;
    [ObservableProperty] private bool isProductSearchEmpty;
    [ObservableProperty] private string productSearchText = string.Empty;

    /// <summary>
    /// Clearing the text bumps _searchVersion so any in-flight response is discarded, then closes
    /// and resets the popup without sending a request.
    /// </summary>
    partial void OnProductSearchTextChanged(string value)
    {
        _productSearchCts?.Cancel();
        if (string.IsNullOrWhiteSpace(value))
        {
            _searchVersion++;
            ProductSearchResults.Clear();
            IsProductSearchOpen = false;
            IsProductSearchLoading = false;
            IsProductSearchEmpty = false;
            return;
        }
        _productSearchCts = new CancellationTokenSource();
        _ = DebouncedProductSearchAsync(_productSearchCts.Token);
    }

    private async Task DebouncedProductSearchAsync(CancellationToken token)
    {
        try
        {
            // A 250 ms debounce, shorter than the 500 ms used for the stock list search.
            await Task.Delay(250, token);
            await RunProductSearchAsync(reset: true);
        }
        catch (OperationCanceledException) { }
    }

    public ObservableCollection<StockProductItem> ProductSearchResults { get; } = [];
    private CancellationTokenSource? _productSearchCts;
    /// <summary>
    /// Incremented on each new search or clear. Responses carrying an older captured value are
    /// ignored.
    /// </summary>
    private int _searchVersion;
    /// <summary>
    /// The next page to request. It is reset to 1 by a new search and advanced after each
    /// successful page.
    /// </summary>
    private int _searchPage = 1;
    private bool _searchHasMore = true;
    /// <summary>
    /// The trimmed text captured when a search starts, so later pages keep using the same query
    /// even if the box has changed since.
    /// </summary>
    private string _activeQuery = string.Empty;

    /// <summary>
    /// Loads further pages only after a first page produced results; with an empty list it does
    /// nothing.
    /// </summary>
    public Task LoadMoreSearchResultsAsync()
    {
        return ProductSearchResults.Count == 0 ? Task.CompletedTask : RunProductSearchAsync();
    }

    /// <summary>
    /// With reset it starts a new query at page 1; otherwise it appends the next page, unless a
    /// request is already loading or the last page came back short.
    /// </summary>
    private async Task RunProductSearchAsync(bool reset = false)
    {
        if (reset)
        {
            _searchVersion++;
            _searchPage = 1;
            _searchHasMore = true;
            _activeQuery = ProductSearchText.Trim();
        }
        else if (IsProductSearchLoading || !_searchHasMore)
        {
            return;
        }

        if (_activeQuery.Length == 0) return;

        // Captured before any await and checked after each one, so a newer search or a cleared box
        // silently drops this response.
        var version = _searchVersion;
        var url = $"api/products/pos-search?query={Uri.EscapeDataString(_activeQuery)}&page={_searchPage}";
        IsProductSearchLoading = true;
        try
        {
            var response = await _session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url));
            if (version != _searchVersion) return;

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                Notify("Gabim", "Kërkimi dështoi", NotificationType.Error);
                Logger.HttpError("GET", url, response.StatusCode.ToString(), body);
                return;
            }

            var products = await response.Content.ReadFromJsonAsync<List<ProductDto>>() ?? [];
            // Checked again because reading the body is a second await in which a newer search may
            // have started.
            if (version != _searchVersion) return;

            // The list is cleared only for a new query; appended pages add to it.
            if (reset) ProductSearchResults.Clear();
            foreach (var p in products) ProductSearchResults.Add(ToSearchItem(p));

            // For example, 50 products means another page may exist, while 37 ends the paging.
            _searchHasMore = products.Count >= BatchSize;
            _searchPage++;
            IsProductSearchEmpty = ProductSearchResults.Count == 0;
            IsProductSearchOpen = true;
        }
        catch (HttpRequestException)
        {
            if (version == _searchVersion)
                Notify("Gabim", "Nuk ka lidhje me internetin", NotificationType.Error);
        }
        catch (Exception ex)
        {
            Logger.Error(ex.ToString());
        }
        finally
        {
            // Only the current request clears the loading flag; a superseded one leaves it to the
            // newer request that set it.
            if (version == _searchVersion)
                IsProductSearchLoading = false;
        }
    }

    /// <summary>
    /// Reads name, code, barcode and sale price from the product's Data dictionary; a missing or
    /// null value becomes an empty string. A price that does not parse with the invariant culture
    /// becomes 0.
    /// </summary>
    private static StockProductItem ToSearchItem(ProductDto p)
    {
        string Read(string key)
        {
            return p.Data.TryGetValue(key, out var v) ? (v?.ToString()?.Trim() ?? "") : "";
        }

        var priceText = Read("Cmimi Shitjes");
        var price = decimal.TryParse(priceText, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
        return new StockProductItem(p.Id, Read("Emri"), Read("Kodi"), Read("Barkodi"), price);
    }

    /// <summary>
    /// Clearing the search text first also closes the popup through OnProductSearchTextChanged.
    /// </summary>
    [RelayCommand]
    private void SelectSearchProduct(StockProductItem item)
    {
        ProductSearchText = string.Empty;

        var existing = StockGroups.FirstOrDefault(g => g.ProductId == item.Id);
        // A product already listed is moved to the top and expanded instead of being added twice.
        if (existing != null)
        {
            StockGroups.Remove(existing);
            StockGroups.Insert(0, existing);
            existing.IsExpanded = true;
        }
        else
        {
            // A new group has "-" placeholders for display, while RawBarcode keeps the real value,
            // which may be empty. Its total starts at "0".
            var group = new UnitStockGroup
            {
                ProductId = item.Id,
                Name = string.IsNullOrWhiteSpace(item.Name) ? "-" : item.Name,
                Barcode = string.IsNullOrWhiteSpace(item.Barcode) ? "-" : item.Barcode,
                RawBarcode = item.Barcode,
                Code = string.IsNullOrWhiteSpace(item.Code) ? "-" : item.Code,
                TotalText = "0",
                IsExpanded = true
            };
            group.Initialize(this);
            StockGroups.Insert(0, group);
        }
    }
    /// <summary>
    /// Paging state of the stock list: the next page to fetch, the query it belongs to, and whether
    /// more pages may exist.
    /// </summary>
    private int _stockPage = 1;
    private string _activeStockQuery = string.Empty;
    private bool _stockHasMore = true;

    [RelayCommand]
    private Task RefreshStock() => ReloadStockAsync();

    /// <summary>
    /// Appends the next page. Calls are ignored while a page is loading or after a short page.
    /// </summary>
    public Task LoadStockAsync()
    {
        if (!_stockHasMore || IsStockLoading) return Task.CompletedTask;
        return LoadStockPageAsync(append: true);
    }

    /// <summary>
    /// Captures the trimmed search text as the active query and restarts paging from page 1,
    /// replacing the list.
    /// </summary>
    private Task ReloadStockAsync()
    {
        _activeStockQuery = StockSearch.Trim();
        OnPropertyChanged(nameof(StockEmptyText));
        _stockHasMore = true;
        _stockPage = 1;
        return LoadStockPageAsync(replace: true);
    }

    private async Task LoadStockPageAsync(bool append = false, bool replace = false)
    {
        // Every call takes a new version, which makes any response still in flight stale.
        var version = ++_stockVersion;
        var page = append ? _stockPage : 1;
        var url = _activeStockQuery.Length == 0
            ? $"api/products/unit-stock?page={page}"
            : $"api/products/unit-stock/search?query={Uri.EscapeDataString(_activeStockQuery)}&page={page}";
        IsStockLoading = true;
        StockError = string.Empty;

        try
        {
            var response = await _session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url));
            if (version != _stockVersion) return;

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                // Reading the error body is an await too, so staleness is checked again before
                // showing an error.
                if (version != _stockVersion) return;
                StockError = "Nuk mund të ngarkoheshin sasitë";
                Logger.HttpError("GET", url, response.StatusCode.ToString(), body);
                return;
            }

            var groups = await response.Content.ReadFromJsonAsync<List<StockGroupDto>>();
            // A null body returns silently and leaves the current list as it is.
            if (version != _stockVersion || groups == null) return;

            // For example, 50 groups means more may follow, while 12 ends the paging. The page
            // number advances only when the page was not empty.
            _stockHasMore = groups.Count >= BatchSize;
            if (groups.Count > 0) _stockPage = page + 1;
            // A replacing load also discards unsaved edits, because their lines belong to the
            // groups being cleared. This happens only once the new page has arrived.
            if (replace)
            {
                _edited.Clear();
                HasPendingChanges = false;
                StockGroups.Clear();
            }
            foreach (var group in groups)
                StockGroups.Add(UnitStockGroup.From(group, this));
            IsStockEmpty = StockGroups.Count == 0;
        }
        catch (HttpRequestException)
        {
            if (version == _stockVersion) StockError = "Nuk ka lidhje me internetin";
        }
        catch (Exception ex)
        {
            if (version == _stockVersion) StockError = "Diçka shkoi gabim";
            Logger.Error(ex.ToString());
        }
        finally
        {
            if (version == _stockVersion) IsStockLoading = false;
        }
    }

    [RelayCommand]
    private async Task SelectFileAsync()
    {
        // Busy doubles as a re-entry guard, so a second click while a file is being processed does
        // nothing.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Clears the previous file's preview up front, even if the picker is then cancelled.
            ResetPreview();

            var provider = TopLevel.GetTopLevel(_mainWindow)!.StorageProvider;
            var files = await provider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Zgjedhni Spreadsheet me sasitë sipas njësive",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new Avalonia.Platform.Storage.FilePickerFileType("Excel")
                    {
                        Patterns = ["*.xlsx"],
                        MimeTypes = ["application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"]
                    }
                ]
            });

            if (files.Count == 0) return;
            var path = files[0].TryGetLocalPath();
            if (path == null) return;
            FileName = Path.GetFileName(path);

            Progress = "Duke lexuar spreadsheet...";
            // ClosedXML reads the workbook synchronously, so parsing runs on the thread pool to
            // keep the window responsive.
            var parsed = await Task.Run(() => ParseExcel(path));

            if (parsed.Error != null)
            {
                // A parse error drops the file name, and _rows keeps the null that ResetPreview
                // set.
                FileName = string.Empty;
                Notify("Spreadsheet jo valid", parsed.Error, NotificationType.Error);
                return;
            }

            _rows = parsed.Rows;
            _quantityHeaders = parsed.QuantityHeaders;
            _localSkipped = parsed.LocalSkipped;

            // A cancelled link dialog or a failed dry run leaves no half-loaded file behind.
            if (!await PreviewAsync()) ResetPreview();
        }
        catch (HttpRequestException)
        {
            Notify("Gabim", "Nuk ka lidhje me internetin", NotificationType.Error);
        }
        catch (Exception ex)
        {
            Notify("Gabim", "Deshtoi procesimi i spreadsheet", NotificationType.Error);
            Logger.Error(ex.ToString());
        }
        finally
        {
            IsBusy = false;
            Progress = string.Empty;
        }
    }

    [RelayCommand]
    private async Task ChangeLinksAsync()
    {
        if (!CanChangeLinks || _rows == null) return;

        IsBusy = true;
        try
        {
            // The dialog is reopened with the previous choices, so only the
            // columns the file did not already declare need attention. A cancelled dialog keeps
            // the checked preview; new links whose dry run failed drop the file, as a first pick does.
            var columnMap = _columnMap;
            // LinkUnitsAsync replaces _columnMap only on confirm, so reference equality tells a
            // cancelled dialog (preview kept) from new links whose dry run failed (file dropped).
            if (!await PreviewAsync() && _columnMap != columnMap) ResetPreview();
        }
        catch (HttpRequestException)
        {
            Notify("Gabim", "Nuk ka lidhje me internetin", NotificationType.Error);
        }
        catch (Exception ex)
        {
            Notify("Gabim", "Deshtoi procesimi i spreadsheet", NotificationType.Error);
            Logger.Error(ex.ToString());
        }
        finally
        {
            IsBusy = false;
            Progress = string.Empty;
        }
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!CanImport || _rows == null) return;

        // The counts in the prompt come from the dry run preview.
        if (!await _mainWindow.ConfirmDialogOverlay.ShowAsync(
                "A jeni të sigurt?",
                $"Do të krijohen {ToCreate} dhe do të përditësohen {ToUpdate} sasi sipas njësive."))
            return;

        IsBusy = true;
        try
        {
            // Resends exactly the rows and column map that the dry run checked.
            var result = await SendAllAsync(dryRun: false);
            // A null result has already been reported inside SendAllAsync. The preview stays in
            // place so the import can be tried again.
            if (result == null) return;

            Notify("Sukses", $"U krijuan {result.Created} dhe u përditësuan {result.Updated} sasi.",
                NotificationType.Success);
            // After success the file is dropped and the stock list reloads to show the server's
            // new quantities.
            ResetPreview();
            await ReloadStockAsync();
        }
        catch (HttpRequestException)
        {
            Notify("Gabim", "Nuk ka lidhje me internetin. Mund ta provoni përsëri, ngarkimi është i sigurt.",
                NotificationType.Error);
        }
        catch (Exception ex)
        {
            Notify("Gabim", "Diçka shkoi gabim gjatë ngarkimit", NotificationType.Error);
            Logger.Error(ex.ToString());
        }
        finally
        {
            IsBusy = false;
            Progress = string.Empty;
        }
    }

    /// <summary>
    /// Opens the Link Units dialog (pre-filled from the previous choices) and then
    /// simulates the import against the server, which is the single authority on
    /// what would be created, updated or skipped. False means the dialog was
    /// cancelled or the simulation failed — either way there is nothing to import.
    /// </summary>
    private async Task<bool> PreviewAsync()
    {
        if (!await LinkUnitsAsync()) return false;

        var totals = await SendAllAsync(dryRun: true);
        if (totals == null) return false;

        // The preview is applied only after every dry-run batch has succeeded.
        ApplyPreview(totals);
        return true;
    }

    /// <summary>
    /// Units are fetched fresh for each dialog. Only HttpRequestException is handled here; other
    /// exceptions reach the calling command's catch.
    /// </summary>
    private async Task<bool> LinkUnitsAsync()
    {
        Progress = "Duke ngarkuar njësitë...";
        List<Unit> units;
        try
        {
            units = await _lookup.GetAllUnitsAsync();
        }
        catch (HttpRequestException ex)
        {
            Notify("Gabim", "Nuk mund të ngarkoheshin njësitë", NotificationType.Error);
            Logger.Error(ex.ToString());
            return false;
        }
        finally
        {
            Progress = string.Empty;
        }

        // With no units there is nothing to link to, so the flow stops before showing the dialog.
        if (units.Count == 0)
        {
            Notify("Asnjë njësi", "Krijoni të paktën një njësi para se të ngarkoni sasitë.", NotificationType.Warning);
            return false;
        }

        _unitNames = units.ToDictionary(u => u.Id, DisplayName);

        // The dialog receives the unit choices, the file's headers in sheet order, and the stored
        // links used to pre-fill it.
        var dialog = new LinkUnitsDialog(
            new LinkUnitsViewModel(units.Select(u => new UnitOption(u.Id, DisplayName(u))).ToList(),
                _quantityHeaders, UnitLinkStore.Load()));

        // A null result means the dialog was cancelled; _columnMap then stays as it was.
        var chosen = await dialog.ShowDialog<Dictionary<string, long?>?>(_mainWindow);
        if (chosen == null) return false;

        // Only headers linked to a unit are remembered below; unlinked (null) entries are not
        // stored.
        _columnMap = chosen;
        // Remembered for the next file — e.g. "5-NJESIA PEJA" is the same unit as
        // "5-NJESIA PECI", which keyword matching could never work out.
        UnitLinkStore.Save(chosen.Where(kv => kv.Value != null)
            .ToDictionary(kv => kv.Key, kv => kv.Value!.Value));
        return true;
    }

    /// <summary>
    /// A blank unit name falls back to the unit's number, e.g. "Njësia #7".
    /// </summary>
    private static string DisplayName(Unit u)
        => string.IsNullOrWhiteSpace(u.Name) ? $"Njësia #{u.Id}" : u.Name.Trim();

    /// <summary>
    /// Callers check _rows for null before reaching this overload.
    /// </summary>
    private Task<ImportTotals?> SendAllAsync(bool dryRun)
        => SendAllAsync(dryRun, _rows!, _columnMap);

    /// <summary>
    /// Sends the rows in sequential batches and sums each batch's totals. For example, 120 rows
    /// give Ceiling(2.4) = 3 batches of 50, 50 and 20. The first failing batch stops the loop and
    /// returns null; during a real import, earlier batches have already been sent.
    /// </summary>
    private async Task<ImportTotals?> SendAllAsync(bool dryRun, List<ImportRow> rows,
        Dictionary<string, long?> columnMap)
    {
        var totals = new ImportTotals();
        var totalBatches = (int)Math.Ceiling(rows.Count / (double)BatchSize);

        for (var batch = 0; batch < totalBatches; batch++)
        {
            var chunk = rows.Skip(batch * BatchSize).Take(BatchSize).ToList();

            var payload = new
            {
                dryRun,
                columnMap,
                items = chunk.Select(r => new { barcode = r.Barcode, quantities = r.Quantities }).ToList()
            };

            // The factory builds a new HttpRequestMessage on every call, since a request message
            // can be sent only once.
            var response = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Post, ImportEndpoint) { Content = JsonContent.Create(payload) });

            if (!response.IsSuccessStatusCode)
            {
                await HandleErrorAsync(response, batch + 1, totalBatches, dryRun);
                return null;
            }

            var batchResult = await response.Content.ReadFromJsonAsync<UnitStockImportResponse>();
            if (batchResult == null)
            {
                Notify("Gabim", "Përgjigje e pavlefshme nga serveri", NotificationType.Error);
                return null;
            }

            totals.Add(batchResult);

            // After batch 2 of 120 rows, processed is 100 and percent is (int)83.3 = 83.
            var processed = Math.Min((batch + 1) * BatchSize, rows.Count);
            var percent = (int)(processed / (double)rows.Count * 100);
            Progress = dryRun
                ? $"Duke kontrolluar. {processed}/{rows.Count} ({percent}%)"
                : $"Duke ngarkuar. {processed}/{rows.Count} ({percent}%)";
        }

        return totals;
    }

    /// <summary>
    /// Turns the server's error body into a user message. Only unrecognised errors are logged,
    /// together with their body.
    /// </summary>
    private async Task HandleErrorAsync(HttpResponseMessage response, int batchNum, int totalBatches, bool dryRun)
    {
        var body = await response.Content.ReadAsStringAsync();

        // Matched anywhere in the body, so a code that carries extra text still counts as a
        // missing unit.
        if (body.Contains("invalid-unit", StringComparison.Ordinal))
        {
            Notify("Gabim", "Një nga njësitë e lidhura nuk ekziston më. Hapni lidhjet dhe zgjidhni përsëri.",
                NotificationType.Error);
            return;
        }

        // The other codes must be the whole body once whitespace and surrounding quotes are
        // trimmed, so both plain text and a JSON string match.
        switch (body.Trim().Trim('"'))
        {
            case "no-linked-columns":
                Notify("Gabim", "Asnjë kolonë nuk është lidhur me një njësi", NotificationType.Error);
                break;
            case "duplicate-unit-link":
                Notify("Gabim", "Një njësi nuk mund të lidhet me më shumë se një kolonë", NotificationType.Error);
                break;
            case "batch-too-large":
                Notify("Gabim", "Nuk lejohet të ngarkohen më shumë se 50 produkte njëkohësisht",
                    NotificationType.Error);
                break;
            case "concurrent-duplicate":
                Notify("Gabim", "Një ngarkim tjetër po ndodh njëkohësisht. Provoni përsëri.", NotificationType.Error);
                break;
            default:
                Notify("Gabim", dryRun
                    ? $"Kontrolli dështoi në grupin {batchNum}/{totalBatches}"
                    : $"Ngarkimi dështoi në grupin {batchNum}/{totalBatches}. Mund ta provoni përsëri, ngarkimi është i sigurt.",
                    NotificationType.Error);
                Logger.HttpError(HttpMethod.Post.ToString(), ImportEndpoint, response.StatusCode.ToString(), body);
                break;
        }
    }

    /// <summary>
    /// Fills the preview from the summed dry-run totals and the current column map. Columns are
    /// sorted by header, and a unit missing from _unitNames is shown by its number.
    /// </summary>
    private void ApplyPreview(ImportTotals totals)
    {
        RowsInFile = _rows?.Count ?? 0;
        ToCreate = totals.Created;
        ToUpdate = totals.Updated;
        Unchanged = totals.Unchanged;

        MappedColumns.Clear();
        UnmatchedColumns.Clear();
        foreach (var (header, unitId) in _columnMap.OrderBy(kv => kv.Key))
        {
            if (unitId != null)
                MappedColumns.Add($"{header}  ->  {(_unitNames.TryGetValue(unitId.Value, out var name) ? name : $"Njësia #{unitId.Value}")}");
            else
                UnmatchedColumns.Add($"{header}: nuk është lidhur, nuk do të ngarkohet");
        }

        // Parse-time skips come first, then the server's skips translated by DescribeSkip. For
        // example, 250 skips show 200 lines plus one "... 50 more" line.
        var skipped = _localSkipped.Concat(totals.Skipped.Select(DescribeSkip)).ToList();
        SkippedCount = skipped.Count;
        SkippedLines.Clear();
        foreach (var line in skipped.Take(MaxSkippedLinesShown))
            SkippedLines.Add(line);
        if (skipped.Count > MaxSkippedLinesShown)
            SkippedLines.Add($"... dhe edhe {skipped.Count - MaxSkippedLinesShown} të tjera");

        // Set last, so the preview appears only once all its lists are filled.
        HasPreview = true;
    }

    /// <summary>
    /// Drops the loaded file and every preview value. _unitNames and Progress are left alone; each
    /// command's finally clears Progress.
    /// </summary>
    private void ResetPreview()
    {
        _rows = null;
        _quantityHeaders = [];
        _localSkipped = [];
        _columnMap = [];
        HasPreview = false;
        ToCreate = 0;
        ToUpdate = 0;
        Unchanged = 0;
        SkippedCount = 0;
        RowsInFile = 0;
        FileName = string.Empty;
        MappedColumns.Clear();
        UnmatchedColumns.Clear();
        SkippedLines.Clear();
    }

    /// <summary>
    /// Known reason codes are translated; an unknown code is shown as sent, and a null one gets a
    /// generic fallback. Only negative-quantity mentions the column header.
    /// </summary>
    private static string DescribeSkip(SkippedItemDto s)
    {
        var reason = s.Reason switch
        {
            "product-not-found" => "produkti nuk u gjet",
            "ambiguous-barcode" => "barkodi përputhet me më shumë se një produkt",
            "negative-quantity" => $"sasi negative në '{s.Header}'",
            "missing-barcode" => "mungon barkodi",
            "duplicate-in-batch" => "barkodi përsëritet",
            _ => s.Reason ?? "arsye e panjohur"
        };
        return $"{s.Barcode}: {reason}";
    }

    /// <summary>
    /// For example, " Bar-Code " becomes "barcode", which BarcodeHeaders accepts.
    /// </summary>
    private static string NormalizeHeader(string header)
    {
        // "Barcode" must not fall through a case or spelling mismatch.
        return new string(header.Trim().ToLowerInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());
    }

    private static string ReadBarcode(IXLCell cell)
    {
        // A long barcode stored as a number would otherwise arrive as "1.23E+17".
        return cell.DataType == XLDataType.Number
            ? cell.GetDouble().ToString("0", CultureInfo.InvariantCulture)
            : cell.GetString().Trim();
    }

    /// <summary>
    /// Reads only the first worksheet. Row 1 holds the headers and data starts at row 2. Each
    /// failure returns an outcome carrying only an error message, so a single bad cell rejects the
    /// whole file.
    /// </summary>
    private static ParseOutcome ParseExcel(string filePath)
    {
        using var wb = new XLWorkbook(filePath);
        var ws = wb.Worksheet(1);

        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        var lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;

        // A last used row of 1 means the sheet has headers but no data.
        if (lastRow <= 1 || lastCol == 0)
            return ParseOutcome.Fail("Spreadsheet është bosh");

        var barcodeCol = 0;
        var quantityCols = new List<(int Col, string Header)>();
        for (var c = 1; c <= lastCol; c++)
        {
            var header = ws.Cell(1, c).GetString().Trim();
            // The first barcode-like header wins. A later barcode header fails the regex below as
            // well and is ignored.
            if (barcodeCol == 0 && BarcodeHeaders.Contains(NormalizeHeader(header)))
            {
                barcodeCol = c;
            }
            else if (QuantityHeaderRx.IsMatch(header))
            {
                // Duplicate quantity headers, compared case-insensitively, reject the file,
                // because headers are the keys of the column map and of each row's quantities.
                if (quantityCols.Any(q => string.Equals(q.Header, header, StringComparison.OrdinalIgnoreCase)))
                    return ParseOutcome.Fail($"Kolona '{header}' përsëritet në spreadsheet");
                quantityCols.Add((c, header));
            }
        }

        if (barcodeCol == 0)
            return ParseOutcome.Fail("Mungon kolona 'Barcode'");
        if (quantityCols.Count == 0)
            return ParseOutcome.Fail("Nuk u gjet asnjë kolonë sasie (p.sh. '2-Njesia Gjakove')");

        var rows = new List<ImportRow>();
        var localSkipped = new List<string>();
        // Case-insensitive, so "ab12" and "AB12" count as the same barcode; the first row keeps it
        // and later ones are skipped.
        var seenBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The messages use sheet row numbers, which start at 2 for data.
        for (var r = 2; r <= lastRow; r++)
        {
            // Completely empty rows are passed over without a skip message.
            if (ws.Row(r).IsEmpty()) continue;

            var barcode = ReadBarcode(ws.Cell(r, barcodeCol));
            if (barcode.Length == 0)
            {
                localSkipped.Add($"Rreshti {r}: mungon barkodi");
                continue;
            }
            if (!seenBarcodes.Add(barcode))
            {
                localSkipped.Add($"Rreshti {r}: barkodi {barcode} përsëritet në file, u anashkalua");
                continue;
            }

            var quantities = new Dictionary<string, decimal>();
            foreach (var (col, header) in quantityCols)
            {
                var cell = ws.Cell(r, col);
                decimal quantity;
                // Numeric cells are converted from double. Text cells accept a comma decimal
                // separator, so "2,5" becomes 2.5.
                if (cell.DataType == XLDataType.Number)
                {
                    quantity = (decimal)cell.GetDouble();
                }
                else
                {
                    var text = cell.GetString().Trim().Replace(',', '.');
                    // A blank cell leaves that unit out of the row instead of sending zero.
                    if (text.Length == 0) continue;
                    if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out quantity))
                        return ParseOutcome.Fail($"Rreshti {r}: sasia në '{header}' nuk është numër");
                }

                // Rounded to three decimals, e.g. 1.23456 becomes 1.235. Negative values are not
                // rejected here; the server reports negative-quantity as a skip.
                quantities[header] = Math.Round(quantity, 3);
            }

            // A row whose quantity cells are all blank is skipped rather than sent.
            if (quantities.Count == 0)
            {
                localSkipped.Add($"Rreshti {r}: nuk ka asnjë sasi për {barcode}");
                continue;
            }

            rows.Add(new ImportRow(r, barcode, quantities));
        }

        if (rows.Count == 0)
            return ParseOutcome.Fail("Nuk u gjetën rreshta me sasi");

        return new ParseOutcome
        {
            Rows = rows,
            QuantityHeaders = quantityCols.Select(c => c.Header).ToList(),
            LocalSkipped = localSkipped
        };
    }

    /// <summary>
    /// Notifications expire after 10 seconds unless a caller passes another duration.
    /// </summary>
    private void Notify(string title, string message, NotificationType type, int seconds = 10)
    {
        _mainWindow._notificationManager.Show(new Notification
        {
            Title = title,
            Message = message,
            Type = type,
            Expiration = TimeSpan.FromSeconds(seconds)
        });
    }

    /// <summary>
    /// Only Barcode and Quantities go into the request payload; Quantities is keyed by the original
    /// header text.
    /// </summary>
    private sealed record ImportRow(int LineNumber, string Barcode, Dictionary<string, decimal> Quantities);

    /// <summary>
    /// A non-null Error marks a failed parse; its lists are then left empty.
    /// </summary>
    private sealed class ParseOutcome
    {
        public List<ImportRow> Rows { get; init; } = [];
        public List<string> QuantityHeaders { get; init; } = [];
        public List<string> LocalSkipped { get; init; } = [];
        public string? Error { get; init; }
        public static ParseOutcome Fail(string error) => new() { Error = error };
    }

    /// <summary>
    /// Filled once by LoadUnitsAsync and shared by every stock line's unit picker.
    /// </summary>
    public ObservableCollection<UnitChoice> UnitOptions { get; } = [];

    /// <summary>
    /// Non-null while loading or after a successful load. It is reset to null on failure so that
    /// the next EnsureUnitsLoaded retries.
    /// </summary>
    private Task? _unitsTask;

    /// <summary>
    /// Lines with unsaved edits. Membership is kept by OnLineChanged and cleared by a successful
    /// save or a replacing reload.
    /// </summary>
    private readonly HashSet<UnitStockLine> _edited = new();

    /// <summary>
    /// Only the first call starts the load; later calls return while it runs and after it succeeds.
    /// </summary>
    internal void EnsureUnitsLoaded()
    {
        if (_unitsTask != null) return;
        _unitsTask = LoadUnitsAsync();
    }

    private async Task LoadUnitsAsync()
    {
        try
        {
            var list = await _lookup.GetAllUnitsAsync();
            foreach (var u in list)
                UnitOptions.Add(new UnitChoice(u.Id, DisplayName(u)));

            // Any line already on screen was rendered before the list arrived,
            // so it could not have been offered the unit it holds.
            foreach (var group in StockGroups)
                group.RefreshAvailableUnits();
        }
        catch (Exception ex)
        {
            // Allows a later call to try loading the units again.
            _unitsTask = null;
            Notify("Gabim", "Nuk mund të ngarkoheshin njësitë", NotificationType.Error);
            Logger.Error(ex.ToString());
        }
    }

    /// <summary>
    /// A line counts as pending only while it is edited and still belongs to its group's Units, so
    /// a removed line leaves the set.
    /// </summary>
    internal void OnLineChanged(UnitStockLine line)
    {
        if (line.IsEdited && line.Owner.Units.Contains(line)) _edited.Add(line);
        else _edited.Remove(line);

        HasPendingChanges = _edited.Count > 0;
        // Raised even when HasPendingChanges keeps its value, because a line's validity can change
        // without altering the count.
        OnPropertyChanged(nameof(CanSave));
    }

    /// <summary>
    /// Every pending line must be valid before anything can be sent.
    /// </summary>
    public bool CanSave => HasPendingChanges && !IsBusy
        && _edited.All(l => l.IsValid);

    [RelayCommand]
    private async Task SaveStockAsync()
    {
        if (!CanSave) return;

        // Snapshot before the await: anything typed while the request is in
        // flight belongs to the next save, not this one.
        var lines = _edited.ToList();
        IsBusy = true;
        try
        {
            var items = lines.Select(l =>
            {
                l.TryGetQuantity(out var quantity);
                return new { productId = l.Owner.ProductId, unitId = l.EffectiveUnitId!.Value, quantity };
            }).ToList();

            // The server's stock total per product. A later batch overwrites the value from an
            // earlier one.
            var totalsByProduct = new Dictionary<long, decimal>();
            // For example, 120 edits are sent at offsets 0, 50 and 100.
            for (var offset = 0; offset < items.Count; offset += BatchSize)
            {
                var chunk = items.Skip(offset).Take(BatchSize).ToList();
                var response = await _session.FetchWithAuthAsync(() =>
                    new HttpRequestMessage(HttpMethod.Put, "api/products/unit-stock")
                    {
                        Content = JsonContent.Create(new { items = chunk })
                    });

                if (!response.IsSuccessStatusCode)
                {
                    await HandleSaveErrorAsync(response);
                    // When an earlier batch was already stored, the list is reloaded to show the
                    // server's state, which also discards the pending edits. When the first batch
                    // fails, the edits stay for another try.
                    if (offset > 0) await ReloadStockAsync();
                    return;
                }

                var result = await response.Content.ReadFromJsonAsync<SaveUnitStockResponse>();
                if (result == null)
                {
                    Notify("Gabim", "Përgjigje e pavlefshme nga serveri", NotificationType.Error);
                    return;
                }

                foreach (var total in result.Totals)
                    totalsByProduct[total.ProductId] = total.Total;
            }

            // Lines are committed only after every batch has succeeded. Each touched group
            // recomputes its total, then takes the server's total when one was returned.
            var touched = lines.Select(l => l.Owner).Distinct().ToList();
            foreach (var line in lines)
                line.Commit();

            foreach (var group in touched)
            {
                group.RecalculateTotal();
                if (totalsByProduct.TryGetValue(group.ProductId, out var total))
                    group.TotalText = UnitStockGroup.Format(total);
                group.RefreshAvailableUnits();
            }

            // Only the snapshotted lines leave the pending set; edits made during the request stay
            // pending.
            foreach (var line in lines) _edited.Remove(line);
            HasPendingChanges = _edited.Count > 0;
            OnPropertyChanged(nameof(CanSave));
            Notify("Sukses", "Sasitë u ruajtën me sukses", NotificationType.Success);
        }
        catch (HttpRequestException)
        {
            Notify("Gabim", "Nuk ka lidhje me internetin. Mund ta provoni përsëri, ruajtja është e sigurt.", NotificationType.Error);
        }
        catch (Exception ex)
        {
            Notify("Gabim", "Diçka shkoi gabim gjatë ruajtjes", NotificationType.Error);
            Logger.Error(ex.ToString());
        }
        finally
        {
            IsBusy = false;
            Progress = string.Empty;
        }
    }

    /// <summary>
    /// Maps the server's error code to a message. Only the fallback message, detected by its
    /// prefix, is logged with the response body.
    /// </summary>
    private async Task HandleSaveErrorAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        var code = body.Trim().Trim('"');
        var message = code switch
        {
            "invalid-quantity" => "Një nga sasitë nuk është e vlefshme",
            "duplicate-items" => "E njëjta njësi përsëritet për një produkt",
            "batch-too-large" => $"Nuk lejohet të ruhen më shumë se {BatchSize} sasi njëkohësisht",
            "product-not-found" => "Një nga produktet nuk ekziston më. Rifreskoni listën.",
            "unit-not-found" => "Një nga njësitë nuk ekziston më. Rifreskoni listën.",
            "concurrent-duplicate" => "Një ruajtje tjetër po ndodh njëkohësisht. Provoni përsëri.",
            _ => "Ruajtja dështoi. Mund ta provoni përsëri, ruajtja është e sigurt."
        };

        Notify("Gabim", message, NotificationType.Error);
        if (message.StartsWith("Ruajtja dështoi", StringComparison.Ordinal))
            Logger.HttpError(HttpMethod.Put.ToString(), "api/products/unit-stock", response.StatusCode.ToString(), body);
    }
}

public partial class UnitStockViewModel
{
    [RelayCommand]
    private async Task CopyBarcode(string barcode)
    {
        // Without a clipboard the copy is skipped, and no notification is shown.
        var clipboard = TopLevel.GetTopLevel(_mainWindow)?.Clipboard;
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(barcode);
            Notify("Sukses", "Barkodi u kopjua", NotificationType.Success);
        }
    }

    [RelayCommand]
    private void ToggleStockDialog()
    {
        // The dialog and the notification manager are captured by the local handlers below.
        var dialog = _mainWindow.UnitStockDialog;
        var notifications = _mainWindow._notificationManager;
        dialog.IsVisible = true;
        // The handlers remove themselves when the dialog closes, so each opening has one pair.
        void OnSaved()
        {
            Unhook();
            dialog.IsVisible = false;
            notifications.Show(new Notification
            {
                Title = "Sukses",
                Message = "Stoku u krijua me sukses",
                Type = NotificationType.Success,
                Expiration = TimeSpan.FromSeconds(10)
            });
        }
        void OnCancelled() { Unhook(); dialog.IsVisible = false; }
        void Unhook() { dialog.Saved -= OnSaved; dialog.Cancelled -= OnCancelled; }
        // Subscribed only after the handlers exist. Each handler calls Unhook before closing, so
        // one close event ends this opening's pair.
        dialog.Saved += OnSaved;
        dialog.Cancelled += OnCancelled;
    }
}
