/*
 * Pages products from the server into an observable grid and handles search, spreadsheet import,
 * price updates, editing and deletion. LoadPageAsync fetches one page through SessionService;
 * ReloadAsync starts again from page 1; LoadAsync appends the next page; a version counter drops
 * replies that a newer load has made stale. Typing in the search box waits 350 ms, then reloads
 * with the new query. Both import commands pick a CSV or xlsx file, map its headers to canonical
 * columns, normalize and validate each row, then post the valid rows in batches of 50. Deletes
 * remove rows from the grid first and put the old collection back if the request fails.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Platform.Storage;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Constants;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.Views;

namespace SyreLia.ViewModels;

public partial class ProductsViewModel : ObservableObject
{
    /// <summary>
    /// Every HTTP call goes through FetchWithAuthAsync, which is given a lambda that builds the
    /// request rather than a finished request.
    /// </summary>
    private readonly SessionService _session;
    /// <summary>
    /// Serves two purposes. It is the page size: a page shorter than this ends paging. It is also
    /// the number of rows sent in each upload batch.
    /// </summary>
    private const int BatchSize = 50;

    // Used leter for the + Dialog
    private readonly MainWindow _mainWindow;

    /// <summary>
    /// Matched exactly and case-sensitively against the server-supplied Columns by
    /// DecreaseProductQuantity; if any of the three is missing there, that method does nothing.
    /// </summary>
    private const string CodeColumnName = "Kodi";
    private const string BarcodeColumnName = "Barkodi";
    private const string QuantityColumnName = "Sasia";

    /// <summary>
    /// Header names in the order the server returned them; each row's Cells list is indexed in this
    /// same order.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<string> Columns { get; set; } = new();

    [ObservableProperty] public partial ObservableCollection<ProductRowDisplay> VisibleProducts { get; set; } = new();

    /// <summary>
    /// Ids of ticked rows, kept free of duplicates by UpdateSelectedProducts and cleared whenever a
    /// reset load replaces the grid.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<long> SelectedProductIds { get; set; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeleteButtonEnabled))]
    public partial bool Loading { get; set; }

    [ObservableProperty] public partial string Error { get; set; } = string.Empty;
    /// <summary>
    /// 1-based number of the next page to request. It advances only when a page actually returned
    /// rows.
    /// </summary>
    [ObservableProperty] public partial uint Page { get; set; } = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeleteButtonEnabled))]
    public partial bool IsUploading { get; set; }

    [ObservableProperty] public partial string UploadProgress { get; set; } = string.Empty;
    [ObservableProperty] public partial string SearchQuery { get; set; } = string.Empty;
    /// <summary>
    /// The trimmed query that the loaded rows belong to. It can differ from SearchQuery while the
    /// debounce delay is still running.
    /// </summary>
    private string _activeSearch = "";

    /// <summary>
    /// Recomputed when Loading or IsUploading changes, through NotifyPropertyChangedFor, and when
    /// the selection changes, through the handler in the constructor.
    /// </summary>
    public bool DeleteButtonEnabled => !Loading && !IsUploading && SelectedProductIds.Count > 0;

    public ProductsViewModel(SessionService session, MainWindow mainWindow)
    {
        _session = session;
        _mainWindow = mainWindow;

        // Adding or removing ids does not raise a change for the SelectedProductIds property
        // itself, so the button state is refreshed here.
        SelectedProductIds.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DeleteButtonEnabled));

        // The first load is not awaited. LoadPageAsync catches its own exceptions, so failures
        // show up in Error rather than escaping the constructor.
        _ = ReloadAsync();
    }

    [RelayCommand]
    public Task Refresh() => ReloadAsync();

    [RelayCommand]
    public Task LoadAsync()
    {
        // Stops repeated scroll-triggered calls from stacking up while a load is running, and
        // stops requests after the last page.
        if (!_hasMore || Loading)
            return Task.CompletedTask;

        return LoadPageAsync(reset: false);
    }

    private Task ReloadAsync()
    {
        // A list that was exhausted before, for example by a search with few hits, must be able to
        // page again after a reset.
        _hasMore = true;
        Page = 1;
        return LoadPageAsync(reset: true);
    }

    /// <summary>
    /// Incremented at the start of each load. Replies that arrive for an older number are ignored.
    /// Example: load 1 for an empty query is in flight when a search starts load 2; when load 1
    /// returns, 1 != 2, so it changes nothing.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Dates are shown in local time as day/month/year. Null cells become "-", which EditProduct
    /// turns back into an empty value.
    /// </summary>
    private static ProductRowDisplay ToDisplay(ProductRow p) => new ProductRowDisplay
    {
        Id = p.Id,
        CreatedAt = p.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy"),
        Cells = p.Cells.ConvertAll(c => c?.ToString() ?? "-"),
        IsSelected = false
    };


    private async Task LoadPageAsync(bool reset)
    {
        // Taken before the first await, so every later check compares this load against the newest
        // one started.
        int version = ++_loadVersion;
        // A reset always asks for page 1, even if Page has not yet been set back.
        uint page = reset ? 1u : Page;
        // Snapshot so the URL and the version stay tied to the same query if the search changes
        // mid-request.
        string searchQuery = _activeSearch;
        Loading = true;
        Error = string.Empty;
        try
        {
            // Without a query the plain list endpoint is used. With one, the search endpoint is
            // used and the query is escaped so characters like & or spaces stay inside the query
            // value.
            var url = string.IsNullOrEmpty(searchQuery)
                ? $"api/products?page={page}"
                : $"api/products/search?query={Uri.EscapeDataString(searchQuery)}&page={page}";
            var response = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Get, url));

            // Checked after each await, because a newer load may have started while this one
            // waited.
            if (version != _loadVersion) return;

            // 404 means there are no rows, or no more rows. On a reset the grid and the selection
            // are emptied; on an append the rows already shown are kept.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                if (reset)
                {
                    SelectedProductIds.Clear();
                    Columns = new ObservableCollection<string>();
                    VisibleProducts = new ObservableCollection<ProductRowDisplay>();
                }

                _hasMore = false;
                return;
            }

            // Other failures set a generic error text. The response body is logged, not shown.
            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                if (version != _loadVersion) return;
                Error = "Nuk mund të ngarkoheshin produktet";
                Logger.HttpError(HttpMethod.Get.ToString(), url, response.StatusCode.ToString(), err);
                return;
            }

            var result = await response.Content.ReadFromJsonAsync<ProductsResponse>();
            // A null body ends the load quietly; Loading is still cleared in finally.
            if (version != _loadVersion || result == null) return;

            var display = result.Products.ConvertAll(ToDisplay);

            // A reset assigns new collections, so the whole property changes. An append adds rows
            // one at a time to the existing collection.
            if (reset)
            {
                SelectedProductIds.Clear();
                Columns = new ObservableCollection<string>(result.Columns);
                VisibleProducts = new ObservableCollection<ProductRowDisplay>(display);
            }
            else
            {
                foreach (var p in display)
                    VisibleProducts.Add(p);
            }

            // Example: page 3 returns 50 rows, so _hasMore stays true and Page becomes 4. A page
            // with 37 rows sets _hasMore to false. An empty page leaves Page unchanged and ends
            // paging.
            _hasMore = display.Count >= BatchSize;
            if (display.Count > 0) Page = page + 1;
        }
        catch (HttpRequestException)
        {
            if (version == _loadVersion) Error = "Nuk ka lidhje me internetin";
        }
        catch (Exception e)
        {
            if (version == _loadVersion) Error = "Diqka shkoi gabim!";
            Logger.Error(e.ToString());
        }
        finally
        {
            // Only the newest load clears Loading. A superseded load leaves it set for the load
            // that replaced it.
            if (version == _loadVersion) Loading = false;
        }
    }

    /// <summary>
    /// Holds the pending debounce delay so the next keystroke can cancel it.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Each change cancels the previous delay and starts a new one with the trimmed query; null
    /// counts as empty.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        DebouncedSearchAsync((value ?? "").Trim(), _searchCts.Token);
    }

    /// <summary>
    /// After 350 ms with no further typing, the list reloads with the query. If the trimmed query
    /// equals the active one, for example after only adding a trailing space, no reload happens.
    /// Cancellation by a later keystroke is swallowed.
    /// </summary>
    private async Task DebouncedSearchAsync(string query, CancellationToken ct)
    {
        try
        {
            await Task.Delay(350, ct);
            if (query == _activeSearch) return;
            _activeSearch = query;
            await ReloadAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// LineNumber is the row in the source file, with the header as row 1, and is used in error
    /// messages. Data is keyed by canonical column names.
    /// </summary>
    private sealed record ParsedProduct(int LineNumber, Dictionary<string, object?>? Data);

    private sealed record ValidationResult(List<ParsedProduct> Valid, List<string> Errors);

    /// <summary>
    /// Runs validateRow on every row and sorts it into valid or rejected. Each rejection is
    /// prefixed with its row number. Data is never null here, because both parsers always attach a
    /// dictionary.
    /// </summary>
    private static ValidationResult Validate(List<ParsedProduct> products,
        Func<Dictionary<string, object?>, string?> validateRow)
    {
        var valid = new List<ParsedProduct>();
        var errors = new List<string>();

        foreach (var p in products)
        {
            var error = validateRow(p.Data!);
            if (error == null) valid.Add(p);
            else errors.Add($"Rreshti {p.LineNumber}: {error}");
        }

        return new ValidationResult(valid, errors);
    }

    /// <summary>
    /// Shows at most maxShown errors in a 15-second warning. With 8 errors and maxShown 5, five
    /// lines are shown plus a suffix giving the remaining 3. The full list always goes to the log.
    /// </summary>
    private void NotifySkippedRows(string title, List<string> errors, int maxShown = 5)
    {
        var body = string.Join("\n", errors.Take(maxShown));
        if (errors.Count > maxShown) body += $"\n... dhe {errors.Count - maxShown} te tjera";
        Notify(title, body, NotificationType.Warning, 15);
        Logger.Error(title + ":\n" + string.Join("\n", errors));
    }

    /// <summary>
    /// Picks one file, parses it, drops invalid rows with a warning, then uploads the rest.
    /// IsUploading blocks a second run and disables delete. The finally block resets it on every
    /// path, including the early returns.
    /// </summary>
    [RelayCommand]
    public async Task SelectAndUploadSpreadsheetAsync()
    {
        if (IsUploading) return;

        IsUploading = true;

        try
        {
            var topLevel = TopLevel.GetTopLevel(_mainWindow);
            var storageProvider = topLevel!.StorageProvider;

            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Zgjedhni Spreadsheet",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("SpreadSheet Files")
                    {
                        Patterns = ["*.xlsx", "*.csv"],
                        MimeTypes =
                        [
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                            "text/csv"
                        ]
                    }
                ]
            });

            if (files.Count == 0) return;

            // Files that have no local path, which TryGetLocalPath reports as null, are dropped
            // without a message.
            string? filePath = files[0].TryGetLocalPath();
            if (filePath == null) return;

            var products = await ParseSpreadsheetAsync(filePath);

            if (products.Count == 0)
            {
                Notify("Gabim", "Nuk u gjeten produkte ne Spreadsheet", NotificationType.Error);
                return;
            }

            // Invalid rows are reported but do not stop the import; only the valid rows are sent.
            var result = Validate(products, ValidateRow);
            if (result.Errors.Count > 0)
            {
                var count = result.Errors.Count == 1 ? "rresht" : "rreshta";
                NotifySkippedRows($"U anashkaluan {result.Errors.Count} {count} jo valide", result.Errors);
            }

            if (result.Valid.Count == 0) return;


            var payload = result.Valid.Select(p => p.Data).ToList();
            var uploadResult = await UploadInBatchesAsync(payload!);

            // Batch failures are already reported inside UploadInBatchesAsync, so only success is
            // handled here.
            if (uploadResult.IsSuccess)
            {
                var message = $"U ngarkuan {uploadResult.ProductsUploaded} produkte.";
                if (uploadResult.ProductsSkipped > 0)
                    message += $" U anashkaluan {uploadResult.ProductsSkipped} ekzistuese.";

                Notify("Sukses", message, NotificationType.Success);

                // Load products from db only if 50 are not already loaded
                if (VisibleProducts.Count < BatchSize) ReloadAsync();
            }
        }
        catch (Exception e)
        {
            // Covers failures from the picker, the parsers and the HTTP calls alike.
            Notify("Gabim", "Deshtoi procesimi i spreadsheet", NotificationType.Error);
            Logger.Error(e.ToString());
        }
        finally
        {
            IsUploading = false;
            UploadProgress = "";
        }
    }

    /// <summary>
    /// Chosen by extension, case-insensitively. Anything that is not .csv, including .xlsx, goes to
    /// ClosedXML on the thread pool, so the synchronous workbook load runs off the calling thread.
    /// </summary>
    private Task<List<ParsedProduct>> ParseSpreadsheetAsync(string filePath)
    {
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".csv" => ParseCsvAsync(filePath),
            _ => Task.Run(() => ParseExcel(filePath))
        };
    }

    /// <summary>
    /// The first line supplies the headers, mapped to canonical names, with null for unknown ones.
    /// Each later non-blank line becomes one product. lineNumber counts physical lines, so blank
    /// lines still advance it and reported row numbers match the file.
    /// </summary>
    private static async Task<List<ParsedProduct>> ParseCsvAsync(string filePath)
    {
        var products = new List<ParsedProduct>();
        using var reader = new StreamReader(filePath);


        var headers = SplitCsvLine(await reader.ReadLineAsync())?
            .Select(MapColumn)
            .ToArray();
        // Null only when the file has no lines at all.
        if (headers == null) return products;

        var lineNumber = 1;

        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line)) continue;

            var values = SplitCsvLine(line)!;
            var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            // Example: 5 headers and a line with 3 fields fill only the first 3 columns. Columns
            // that are absent are reported later by ValidateRow if they are required. Extra fields
            // beyond the headers are ignored.
            for (var i = 0; i < Math.Min(headers.Length, values.Length); i++)
            {
                // Fields under unrecognized headers are skipped.
                if (headers[i] is { } canonical)
                    dict[canonical] = NormalizeValue(canonical, values[i]);
            }

            products.Add(new ParsedProduct(lineNumber, dict));
        }

        return products;
    }

    /// <summary>
    /// Splits a CSV line at the commas outside quotes. A field that starts with a quote runs to its
    /// closing quote, commas included, and "" inside it stands for one quote, as spreadsheet
    /// programs write them; for example "Uje, 1L" stays one field.
    /// </summary>
    private static string[]? SplitCsvLine(string? line)
    {
        if (line == null) return null;
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // Inside a quoted field, a doubled quote adds one literal quote and skips the second
            // character.
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
            else if (c == '"' && (quoted || field.Length == 0)) quoted = !quoted;
            else if (c == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        // The last field is added after the loop. So "a,b," gives three fields with the last one
        // empty, and an empty line gives one empty field.
        fields.Add(field.ToString());
        return fields.ToArray();
    }

    /// <summary>
    /// Reads only the first worksheet. Row 1 holds the headers and rows 2 through the last used row
    /// hold products; the worksheet row number is used directly as LineNumber.
    /// </summary>
    private static List<ParsedProduct> ParseExcel(string filePath)
    {
        using var workbook = new XLWorkbook(filePath);
        var sheet = workbook.Worksheet(1);
        var products = new List<ParsedProduct>();

        int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
        int lastCol = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;

        // Returns nothing when the sheet is empty or has only a header row.
        if (lastRow <= 1 || lastCol == 0) return products;

        var headers = new string?[lastCol];
        for (int col = 1; col <= lastCol; col++)
        {
            var rawHeader = sheet.Cell(1, col).GetString();
            headers[col - 1] = MapColumn(rawHeader);
        }

        for (int row = 2; row <= lastRow; row++)
        {
            // Empty rows are skipped, but their row numbers are not reused.
            if (sheet.Row(row).IsEmpty()) continue;

            var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int col = 1; col <= lastCol; col++)
            {
                var canonical = headers[col - 1];
                if (canonical == null) continue;

                var cell = sheet.Cell(row, col);
                // Numeric cells are formatted with the invariant culture, so 12.5 becomes "12.5"
                // whatever the machine's locale. Other cells use their string value.
                var str = cell.DataType == XLDataType.Number
                    ? cell.GetDouble().ToString(CultureInfo.InvariantCulture)
                    : cell.GetString();

                dict[canonical] = NormalizeValue(canonical, str);
            }

            products.Add(new ParsedProduct(row, dict));
        }

        return products;
    }

    /// <summary>
    /// Trims every value. The unit column is mapped case-insensitively to one spelling per unit:
    /// "kg " becomes "Kg" and "pcs" becomes "Cope". VAT numbers 18, 8 and 0, including "18.0",
    /// become "18%", "8%" and "0%". "18%" does not parse, since NumberStyles.Any has no percent
    /// sign, so it stays "18%". Other VAT text loses a leading "TVSH ": "tvsh 8%" becomes "8%".
    /// </summary>
    private static string NormalizeValue(string canonicalColumn, string? value)
    {
        var trimmed = value?.Trim() ?? "";
        if (canonicalColumn == SpreadSheetColumns.QuantityUnit)
        {
            // Upper-casing first is what makes "copë", "Cope" and "COP" all match.
            return trimmed.ToUpperInvariant() switch
            {
                "KUTI" => "Kuti",
                "PAK" => "Pak",
                "KG" => "Kg",
                "LIT" => "Lit",
                "M" => "M",
                "COPE" or "COPË" or "COP" or "PCS" or "PC" => "Cope",
                _ => trimmed
            };
        }

        if (canonicalColumn == SpreadSheetColumns.VAT)
        {
            if (decimal.TryParse(trimmed, NumberStyles.Any, CultureInfo.InvariantCulture, out var vatRate))
            {
                if (vatRate == 18m) return "18%";
                if (vatRate == 8m) return "8%";
                if (vatRate == 0m) return "0%";
            }

            return trimmed.Replace("TVSH ", "", StringComparison.OrdinalIgnoreCase).Trim();
        }

        return trimmed;
    }

    /// <summary>
    /// Example: 120 rows make 3 batches of 50, 50 and 20. Progress reads 50/120 (41%), 100/120
    /// (83%), then 120/120 (100%). The first failed batch stops the loop and returns a failure.
    /// Batches accepted before it stay on the server, and their counts are not returned.
    /// </summary>
    private async Task<UploadResult> UploadInBatchesAsync(List<Dictionary<string, object?>> products)
    {
        var totalBatches = (int)Math.Ceiling(products.Count / (double)BatchSize);
        var inserted = 0;
        var skipped = 0;

        for (var batchNum = 0; batchNum < totalBatches; batchNum++)
        {
            var batch = products.Skip(batchNum * BatchSize).Take(BatchSize).ToList();
            var payload = new { products = batch };

            var response = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Post, "api/products")
                {
                    Content = JsonContent.Create(payload)
                });

            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                // The error body may be a JSON string, so the surrounding quotes are removed:
                // "\"missing-cols\"" becomes missing-cols.
                var errorCode = err.Trim().Trim('"');
                switch (errorCode)
                {
                    case "batch-too-large":
                        Notify("Gabim", "Nuk lejohet te ngarkohen me shume se 50 produkte njekohesisht",
                            NotificationType.Error, 6);
                        break;
                    case "missing-cols":
                        Notify("Gabim", "Ju mungojne nje apo me shume kolona te detyrueshme", NotificationType.Error);
                        break;
                    case "invalid-values":
                        Notify("Produkte jo valide",
                            "Nje apo me shume produkte kane vlera jo valide (p.sh. Njesia, TVSH)",
                            NotificationType.Error);
                        break;
                    case "invalid-vat":
                        Notify("TVSH jo valide", "Nje apo me shume produkte kane vlere jo valide te TVSH",
                            NotificationType.Error);
                        break;
                    case "invalid-quantity-unit":
                        Notify("Njesi jo valide", "Nje apo me shume produkte kane vlere jo valide te Njesine matese",
                            NotificationType.Error);
                        break;
                    // Only unrecognized codes are logged; the known codes produce just a
                    // notification.
                    default:
                        Notify("Gabim", $"Ngarkimi deshtoi ne grupin {batchNum + 1}/{totalBatches}",
                            NotificationType.Error);
                        Logger.HttpError(HttpMethod.Post.ToString(), "api/products", response.StatusCode.ToString(), err);
                        break;
                }

                return UploadResult.Failed($"Batch {batchNum + 1}/{totalBatches} failed: {errorCode}");
            }

            // A missing or null body adds zero to both counters.
            var result = await response.Content.ReadFromJsonAsync<PostProductsResult>();
            inserted += result?.Inserted ?? 0;
            skipped += result?.Skipped ?? 0;

            // Percent is truncated, not rounded.
            var processed = Math.Min((batchNum + 1) * BatchSize, products.Count);
            var percent = (int)(processed / (double)products.Count * 100);
            UploadProgress = $"Duke ngarkuar. {processed}/{products.Count} ({percent}%)";
        }

        return UploadResult.Success(inserted, skipped);
    }

    /// <summary>
    /// Lowers the displayed quantity of one loaded row locally, without calling the server. It
    /// takes the first row whose code or barcode cell equals the given text exactly. If the
    /// quantity is "-" or does not parse, nothing changes. Example: "12" decreased by 2.5 becomes
    /// "9.5". The edit is made on a copy, which is assigned back so the Cells setter runs with the
    /// new list.
    /// </summary>
    public void DecreaseProductQuantity(string codeOrBarcode, double decreaseBy)
    {
        var codeIndex = Columns.IndexOf(CodeColumnName);
        var barcodeIndex = Columns.IndexOf(BarcodeColumnName);
        var quantityIndex = Columns.IndexOf(QuantityColumnName);

        if (codeIndex == -1 || barcodeIndex == -1 || quantityIndex == -1) return;

        // Rows whose Cells are too short to hold all three indexes are skipped, not indexed out of
        // range.
        var maxIndex = Math.Max(codeIndex, Math.Max(barcodeIndex, quantityIndex));

        var product = VisibleProducts.FirstOrDefault(p =>
            p.Cells.Count > maxIndex &&
            (p.Cells[codeIndex] == codeOrBarcode || p.Cells[barcodeIndex] == codeOrBarcode));

        if (product == null) return;

        if (!double.TryParse(product.Cells[quantityIndex],
                NumberStyles.Any, CultureInfo.InvariantCulture, out var current))
            return;

        var updated = product.Cells.ToList();
        updated[quantityIndex] = (current - decreaseBy).ToString(CultureInfo.InvariantCulture);
        product.Cells = updated;
    }

    /// <summary>
    /// Counts returned by the prices endpoint; fields missing from the response stay 0.
    /// </summary>
    public class UpdatePricesResult
    {
        public int Updated { get; set; }
        public int Inserted { get; set; }
        public int Skipped { get; set; }
    }

    /// <summary>
    /// Follows the same steps as the product import, with the same parser and the same ValidateRow,
    /// so a price file must also contain every required column. Rows go to api/products/prices.
    /// After success the whole list reloads.
    /// </summary>
    [RelayCommand]
    private async Task SelectAndUploadPricesAsync()
    {
        if (IsUploading) return;

        IsUploading = true;
        try
        {
            var topLevel = TopLevel.GetTopLevel(_mainWindow);
            var storageProvider = topLevel!.StorageProvider;

            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Zgjedhni Spreadsheet me sasite e reja",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("SpreadSheet Files")
                    {
                        Patterns = ["*.xlsx", "*.csv"],
                        MimeTypes =
                        [
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                            "text/csv"
                        ]
                    }
                ]
            });

            if (files.Count == 0) return;

            string? filePath = files[0].TryGetLocalPath();
            if (filePath == null) return;

            var products = await ParseSpreadsheetAsync(filePath);

            if (products.Count == 0)
            {
                Notify("Gabim", "Nuk u gjeten sasi ne Spreadsheet", NotificationType.Error);
                return;
            }

            var result = Validate(products, ValidateRow);
            if (result.Errors.Count > 0)
            {
                NotifySkippedRows($"U anashkaluan {result.Errors.Count} rreshta jo valide", result.Errors);
            }

            if (result.Valid.Count == 0) return;

            var rows = result.Valid.Select(p => p.Data).ToList();
            var uploadResult = await UploadPricesInBatchesAsync(rows!);

            if (uploadResult.IsSuccess)
            {
                var message =
                    $"U perditesuan {uploadResult.Updated}, U ngarkuan {uploadResult.Inserted} dhe u anashkaluan {uploadResult.Skipped}";
                Notify("Sukses", message, NotificationType.Success);
                _ = ReloadAsync();
            }
        }
        catch (Exception e)
        {
            Notify("Gabim", "Deshtoi procesimi i spreadsheet", NotificationType.Error);
            Logger.Error(e.ToString());
        }
        finally
        {
            IsUploading = false;
            UploadProgress = "";
        }
    }

    /// <summary>
    /// Same batching, progress and error handling as UploadInBatchesAsync, but it adds up three
    /// counters from each response.
    /// </summary>
    private async Task<PricesUploadResult> UploadPricesInBatchesAsync(List<Dictionary<string, object?>> rows)
    {
        var totalBatches = (int)Math.Ceiling(rows.Count / (double)BatchSize);
        int updated = 0, inserted = 0, skipped = 0;

        for (var batchNum = 0; batchNum < totalBatches; batchNum++)
        {
            var batch = rows.Skip(batchNum * BatchSize).Take(BatchSize).ToList();
            var payload = new { products = batch };

            var response = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Post, "api/products/prices")
                {
                    Content = JsonContent.Create(payload)
                });

            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                var errorCode = err.Trim().Trim('"');
                switch (errorCode)
                {
                    case "batch-too-large":
                        Notify("Gabim", "Nuk lejohet te ngarkohen me shume se 50 produkte njekohesisht",
                            NotificationType.Error, 6);
                        break;
                    case "missing-cols":
                        Notify("Gabim", "Ju mungojne nje apo me shume kolona te detyrueshme", NotificationType.Error);
                        break;
                    case "invalid-values":
                        Notify("Produkte jo valide",
                            "Nje apo me shume produkte kane vlera jo valide (p.sh. Njesia, TVSH)",
                            NotificationType.Error);
                        break;
                    case "invalid-vat":
                        Notify("TVSH jo valide", "Nje apo me shume produkte kane vlere jo valide te TVSH",
                            NotificationType.Error);
                        break;
                    case "invalid-quantity-unit":
                        Notify("Njesi jo valide", "Nje apo me shume produkte kane vlere jo valide te Njesine matese",
                            NotificationType.Error);
                        break;
                    default:
                        Notify("Gabim", $"Ngarkimi deshtoi ne grupin {batchNum + 1}/{totalBatches}",
                            NotificationType.Error);
                        Logger.HttpError(HttpMethod.Post.ToString(), "api/products", response.StatusCode.ToString(), err);
                        break;
                }

                return PricesUploadResult.Failed($"Batch {batchNum + 1}/{totalBatches} failed: {errorCode}");
            }

            var result = await response.Content.ReadFromJsonAsync<UpdatePricesResult>();
            updated += result?.Updated ?? 0;
            inserted += result?.Inserted ?? 0;
            skipped += result?.Skipped ?? 0;

            var processed = Math.Min((batchNum + 1) * BatchSize, rows.Count);
            var percent = (int)(processed / (double)rows.Count * 100);
            UploadProgress = $"Duke perditesuar. {processed}/{rows.Count} ({percent}%)";
        }

        return PricesUploadResult.Success(updated, inserted, skipped);
    }

    /// <summary>
    /// Keys are normalized headers, so lookup ignores case, spaces and punctuation: "Artikull ID"
    /// and "artikull-id" both become "artikullid" and map to Code. Each canonical name maps to
    /// itself, and extra entries map alternative headers. Entries use indexer assignment, so two
    /// entries that normalize to the same key overwrite each other instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> ColumnAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        [NormalizeHeader(SpreadSheetColumns.Code)] = SpreadSheetColumns.Code,
        [NormalizeHeader(SpreadSheetColumns.Name)] = SpreadSheetColumns.Name,
        [NormalizeHeader(SpreadSheetColumns.SalesPrice)] = SpreadSheetColumns.SalesPrice,
        [NormalizeHeader(SpreadSheetColumns.Description)] = SpreadSheetColumns.Description,
        [NormalizeHeader(SpreadSheetColumns.BuyingPrice)] = SpreadSheetColumns.BuyingPrice,
        [NormalizeHeader(SpreadSheetColumns.Barcode)] = SpreadSheetColumns.Barcode,
        [NormalizeHeader(SpreadSheetColumns.Currency)] = SpreadSheetColumns.Currency,
        [NormalizeHeader(SpreadSheetColumns.VAT)] = SpreadSheetColumns.VAT,
        [NormalizeHeader(SpreadSheetColumns.Quantity)] = SpreadSheetColumns.Quantity,
        [NormalizeHeader(SpreadSheetColumns.QuantityUnit)] = SpreadSheetColumns.QuantityUnit,
        [NormalizeHeader("Artikull ID")] = SpreadSheetColumns.Code,
        [NormalizeHeader("Barcode")] = SpreadSheetColumns.Barcode,
        [NormalizeHeader("NjesiaMatese")] = SpreadSheetColumns.QuantityUnit,
        [NormalizeHeader("Tatimi")] = SpreadSheetColumns.VAT,
        [NormalizeHeader("SasiaPaketim")] = SpreadSheetColumns.Quantity,
        [NormalizeHeader("Cmimi Furnizimit")] = SpreadSheetColumns.BuyingPrice,
    };

    /// <summary>
    /// Trims, lower-cases and keeps only letters and digits: "Cmimi Furnizimit" becomes
    /// "cmimifurnizimit". Non-ASCII letters are kept.
    /// </summary>
    private static string NormalizeHeader(string header) =>
        new string(header.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Returns null for an unknown header; both parsers then skip that column.
    /// </summary>
    private static string? MapColumn(string sourceHeader) =>
        ColumnAliases.TryGetValue(NormalizeHeader(sourceHeader), out var canonical)
            ? canonical
            : null;

    /// <summary>
    /// Gives the edit dialog a fixed list of choices for the unit and VAT columns. Null means the
    /// field is free text.
    /// </summary>
    private static List<string>? OptionsFor(string column)
    {
        if (column == SpreadSheetColumns.AllowedQuantityUnitValues.ColumnName)
            return SpreadSheetColumns.AllowedQuantityUnitValues.Values.ToList();
        if (column == SpreadSheetColumns.AllowedVatValues.ColumnName)
            return SpreadSheetColumns.AllowedVatValues.Values.ToList();
        return null;
    }

    /// <summary>
    /// Notifications last 10 seconds unless a caller passes another duration.
    /// </summary>
    private void Notify(string title, string message, NotificationType type, int seconds = 10)
    {
        _mainWindow._notificationManager.Show(new Notification()
        {
            Title = title,
            Message = message,
            Type = type,
            Expiration = TimeSpan.FromSeconds(seconds),
        });
    }

    private sealed record PostProductsResult(int Inserted, int Skipped);


    /// <summary>
    /// Checked by ValidateRow. TryUpdateProductAsync also keeps these keys in the save payload even
    /// when they are blank.
    /// </summary>
    private static readonly string[] requiredColumns =
    [
        SpreadSheetColumns.Code,
        SpreadSheetColumns.Name,
        SpreadSheetColumns.SalesPrice,
        SpreadSheetColumns.Barcode,
        SpreadSheetColumns.VAT,
        SpreadSheetColumns.QuantityUnit
    ];

    /// <summary>
    /// Checks run in order and the first failure is returned: a missing name, then the first
    /// required column that is absent or blank, then the unit and VAT values against their allowed
    /// lists. Null means the row is valid.
    /// </summary>
    private static string? ValidateRow(Dictionary<string, object?> data)
    {
        if (HasEmptyName(data)) return "mungon emri";

        if (requiredColumns.FirstOrDefault(c =>
            {
                if (!data.TryGetValue(c, out object? value)) return true;
                if (string.IsNullOrWhiteSpace(value?.ToString())) return true;
                return false;
            }) is { } missingColumn)
            return $"mungon kolona '{missingColumn}'";

        if (!HasAllowedValue(data, SpreadSheetColumns.AllowedQuantityUnitValues))
            return $"vlere jo valide per '{SpreadSheetColumns.QuantityUnit}'";

        if (!HasAllowedValue(data, SpreadSheetColumns.AllowedVatValues))
            return $"vlere jo valide per '{SpreadSheetColumns.VAT}'";

        return null;
    }

    /// <summary>
    /// An absent or blank value fails. Otherwise the value must equal one of the allowed values,
    /// ignoring case.
    /// </summary>
    private static bool HasAllowedValue(Dictionary<string, object?> product, SpreadSheetColumns.AllowedValues allowed)
    {
        if (!product.TryGetValue(allowed.ColumnName, out var raw)) return false;
        string? stringValue = raw?.ToString();
        if (string.IsNullOrWhiteSpace(stringValue)) return false;
        return allowed.Values.Any(allowedValue => string.Equals(allowedValue, stringValue,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing name key counts as an empty name.
    /// </summary>
    private static bool HasEmptyName(Dictionary<string, object?> product)
    {
        if (!product.TryGetValue(SpreadSheetColumns.Name, out object? rawName)) return true;
        return string.IsNullOrWhiteSpace(rawName!.ToString());
    }


    /// <summary>
    /// Reloads only when the dialog returns a result; a cancelled dialog changes nothing.
    /// </summary>
    [RelayCommand]
    private async Task ShowNewProductForm()
    {
        var result = await _mainWindow.NewProductDialog.ShowAsync();
        if (result != null) await ReloadAsync();
    }

    /// <summary>
    /// Optimistic delete: the row leaves the grid at once, and the previous collection instance is
    /// put back if the request fails or throws. Loading is set meanwhile, which disables the delete
    /// button and blocks LoadAsync.
    /// </summary>
    [RelayCommand]
    private async Task DeleteProduct(ProductRowDisplay product)
    {
        var backup = VisibleProducts;
        Loading = true;
        try
        {
            VisibleProducts = new ObservableCollection<ProductRowDisplay>(
                VisibleProducts.Where(p => p.Id != product.Id));
            SelectedProductIds.Remove(product.Id);

            // A single id is still sent as a list, so one delete uses the same request shape as a
            // bulk delete.
            var payload = new { ids = new List<long> { product.Id } };
            var response = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Delete, "api/products") { Content = JsonContent.Create(payload) });

            if (!response.IsSuccessStatusCode)
            {
                VisibleProducts = backup;
                var err = await response.Content.ReadAsStringAsync();
                Logger.HttpError(HttpMethod.Delete.ToString(), "api/products", response.StatusCode.ToString(), err);
                Notify("Gabim", "Diqka shkoi gabim gjate fshirjes se produktit", NotificationType.Error);
                return;
            }

            Notify("Sukses", "Produkti u fshi me sukses", NotificationType.Success);
        }
        catch (Exception e)
        {
            VisibleProducts = backup;
            Notify("Gabim", "Diqka shkoi gabim gjate fshirjes se produktit", NotificationType.Error);
            Logger.Error(e.ToString());
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// Asks for confirmation, then deletes all selected ids in one request, using the same
    /// optimistic removal and restore as DeleteProduct. The ids are copied before the dialog await,
    /// so selection changes made afterwards do not change the request.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSelectedProducts()
    {
        var ids = SelectedProductIds.ToList();
        if (ids.Count == 0) return;

        var message = ids.Count == 1
            ? "A jeni te sigurt per fshirjen e 1 produkti?"
            : $"A jeni te sigurt per fshirjen e {ids.Count} produkteve?";

        if (!await _mainWindow.ConfirmDialogOverlay.ShowAsync("A jeni te sigurt?", message)) return;

        var backup = VisibleProducts;
        Loading = true;
        try
        {
            // A set gives constant-time lookups while filtering the visible rows.
            var idSet = ids.ToHashSet();
            VisibleProducts = new ObservableCollection<ProductRowDisplay>(
                VisibleProducts.Where(p => !idSet.Contains(p.Id)));

            var payload = new { ids };
            var response = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Delete, "api/products") { Content = JsonContent.Create(payload) });

            if (!response.IsSuccessStatusCode)
            {
                VisibleProducts = backup;
                var err = await response.Content.ReadAsStringAsync();
                Logger.HttpError(HttpMethod.Delete.ToString(), "api/products", response.StatusCode.ToString(), err);
                Notify("Gabim", "Diqka shkoi gabim gjate fshirjes se produkteve", NotificationType.Error);
                return;
            }

            // The selection is cleared only after success, so after a failure the same rows stay
            // selected for another try.
            SelectedProductIds.Clear();
            Notify("Sukses", ids.Count == 1 ? "U fshi 1 produkt." : $"U fshine {ids.Count} Produkte",
                NotificationType.Success);
        }
        catch (Exception e)
        {
            VisibleProducts = backup;
            Notify("Gabim", "Diqka shkoi gabim gjate fshirjes se produkteve", NotificationType.Error);
            Logger.Error(e.ToString());
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// Keeps SelectedProductIds in step with a row's checkbox. The Contains check stops the same id
    /// from being added twice.
    /// </summary>
    [RelayCommand]
    private void UpdateSelectedProducts(ProductRowDisplay product)
    {
        if (!product.IsSelected)
            SelectedProductIds.Remove(product.Id);
        else if (!SelectedProductIds.Contains(product.Id))
            SelectedProductIds.Add(product.Id);
    }

    /// <summary>
    /// Set to false after a short page or a 404, and set back to true by ReloadAsync.
    /// </summary>
    private bool _hasMore = true;

    /// <summary>
    /// Builds one field per column from the row's cells. A "-" placeholder or a missing cell starts
    /// out empty. The dialog reopens with the same field list after each failed save, and the loop
    /// ends when the user cancels or a save succeeds.
    /// </summary>
    [RelayCommand]
    private async Task EditProduct(ProductRowDisplay product)
    {
        var fields = Columns.Select((name, i) => new EditableField(
            name,
            (i < product.Cells.Count ? product.Cells[i] : "") == "-" ? ""
            : (i < product.Cells.Count ? product.Cells[i] : ""),
            OptionsFor(name)
        )).ToList();

        while (await _mainWindow.EditProductDialog.ShowAsync(fields))
        {
            if (await TryUpdateProductAsync(product, fields))
                return;
        }
    }

    /// <summary>
    /// Trims every value and drops blank optional fields, but keeps blank required ones so
    /// ValidateRow reports them. Example: a blank description is left out, while a blank barcode
    /// stays as "" and fails as a missing column. On success, Cells are rebuilt in Columns order,
    /// with "-" for any column that was left out.
    /// </summary>
    private async Task<bool> TryUpdateProductAsync(ProductRowDisplay product, List<EditableField> fields)
    {
        var data = fields
            .Select(f => (f.Name, Value: (f.Value ?? "").Trim()))
            .Where(f => f.Value.Length > 0 || requiredColumns.Contains(f.Name))
            .ToDictionary(f => f.Name, f => f.Value);

        if (ValidateRow(data.ToDictionary(k => k.Key, k => (object?)k.Value)) is { } validationError)
        {
            Notify("Produkt jo valid", validationError, NotificationType.Error);
            return false;
        }

        try
        {
            var response = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Put, $"api/products/{product.Id}")
                {
                    Content = JsonContent.Create(new { data })
                });

            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                Logger.HttpError(HttpMethod.Put.ToString(), $"api/products/{product.Id}",
                    response.StatusCode.ToString(), err);
                Notify("Gabim", "Diqka shkoi gabim gjate ruajtjes se produktit", NotificationType.Error);
                return false;
            }

            product.Cells = Columns.Select(c => data.TryGetValue(c, out var v) ? v : "-").ToList();
            Notify("Sukses", "Produkti u ruajt me sukses", NotificationType.Success);
            return true;
        }
        catch (Exception e)
        {
            Logger.Error($"Edit error: {e}");
            Notify("Gabim", "Diqka shkoi gabim gjate ruajtjes se produktit", NotificationType.Error);
            return false;
        }
    }
}
