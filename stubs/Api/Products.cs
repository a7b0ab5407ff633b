// Stand-in for the SyreLia REST API, written from the client's calls (contract §5.1-5.3).
// Products held as named string columns (src/Constants/SpreadSheetColumns.cs): list and search as
// columns/cells, POS search and lookup by Kodi or Barkodi, batch import with skips, price upsert,
// edit, delete. Also the small query/number helpers (Q, Col) the other part-2 files share.
using System.Globalization;
using System.Text.Json;

namespace SyreLiaApi;

public class ProductRec
{
    public long Id; public long BusinessId; public DateTime CreatedAt;
    /// <summary>Column name → text. Canonical columns keep their canonical spelling.</summary>
    public Dictionary<string, string> Data = new(StringComparer.OrdinalIgnoreCase);
    public string Get(string col) => Data.TryGetValue(col, out var v) ? v : "";
    public string Name => Get(Col.Name);
}

public sealed partial class Store
{
    public readonly List<ProductRec> Products = new();

    public ProductRec? Product(long businessId, long id) =>
        Products.FirstOrDefault(p => p.BusinessId == businessId && p.Id == id);

    /// <summary>Exact Kodi match first, then exact Barkodi match (case-insensitive, trimmed).</summary>
    public ProductRec? ProductByCode(long businessId, string? code)
    {
        code = code?.Trim();
        if (string.IsNullOrEmpty(code)) return null;
        var mine = Products.Where(p => p.BusinessId == businessId).ToList();
        return mine.FirstOrDefault(p => Col.Same(p.Get(Col.Code), code))
            ?? mine.FirstOrDefault(p => Col.Same(p.Get(Col.Barcode), code));
    }

    /// <summary>Every column name in use in the business: the canonical ten, then custom keys in order of appearance.</summary>
    public List<string> ProductColumns(long businessId)
    {
        var cols = new List<string>(Col.All);
        var seen = new HashSet<string>(cols, StringComparer.OrdinalIgnoreCase);
        foreach (var p in Products.Where(p => p.BusinessId == businessId).OrderBy(p => p.Id))
            foreach (var k in p.Data.Keys)
                if (seen.Add(k)) cols.Add(k);
        return cols;
    }

    /// <summary>Subtracts (or adds back, with a negative amount) from a numeric Sasia; returns whether it did.</summary>
    public static bool AdjustSasia(ProductRec p, decimal by)
    {
        if (Col.Num(p.Get(Col.Qty)) is not { } q) return false;
        p.Data[Col.Qty] = Col.Fmt(q - by);
        return true;
    }
}

/// <summary>Column names and value rules, as in the client's SpreadSheetColumns and QuantityRules.</summary>
public static class Col
{
    public const string Code = "Kodi", Name = "Emri", Price = "Cmimi Shitjes", Desc = "Pershkrimi",
        Buy = "Cmimi Blerjes", Barcode = "Barkodi", Currency = "Monedha", Vat = "TVSH", Qty = "Sasia", QtyUnit = "Njesia";
    public static readonly string[] All = [Code, Name, Price, Desc, Buy, Barcode, Currency, Vat, Qty, QtyUnit];
    public static readonly string[] Required = [Code, Name, Price, Barcode, Vat, QtyUnit];
    public static readonly string[] Vats = ["18%", "8%", "0%", "Perjashtuar", "Biznes pa numer TVSH-je"];
    public static readonly string[] QtyUnits = ["Kuti", "Pak", "Kg", "Lit", "M", "Cope", "Shpenzim"];
    static readonly string[] DecimalUnits = ["Kg", "Lit", "M"];

    public static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    public static decimal? Num(string? s)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        if (!s.Contains('.')) s = s.Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    public static string Fmt(decimal d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>18% → 18, 8% → 8, anything else → 0 (POSViewModel.VatRates).</summary>
    public static double VatRate(string? vat) => vat?.Trim() switch { "18%" => 18, "8%" => 8, _ => 0 };

    /// <summary>QuantityRules: positive; Kg/Lit/M up to 3 decimals, every other unit whole numbers.</summary>
    public static bool StepOk(double q, string? unit)
    {
        if (double.IsNaN(q) || double.IsInfinity(q) || q <= 0) return false;
        var dec = DecimalUnits.Any(u => Same(u, unit));
        var scaled = dec ? q * 1000 : q;
        return Math.Abs(scaled - Math.Round(scaled)) <= (dec ? 1e-6 : 1e-9);
    }

    public static bool MaxDecimals(decimal d, int n) => decimal.Round(d, n) == d;

    /// <summary>
    /// JSON object → column map. Strings are trimmed, numbers keep their text, null/blank values are
    /// left out. Canonical column names get their canonical spelling.
    /// </summary>
    public static Dictionary<string, string>? ReadData(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in el.EnumerateObject())
        {
            var key = p.Name.Trim();
            if (key == "") continue;
            key = All.FirstOrDefault(c => Same(c, key)) ?? key;
            var v = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString()!.Trim(),
                JsonValueKind.Number => p.Value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => ""
            };
            if (v != "") d[key] = v;
        }
        return d;
    }

    /// <summary>Checks a product row and normalises VAT, unit and number spellings; returns an error code or null.</summary>
    public static string? Validate(Dictionary<string, string> d)
    {
        if (Required.Any(c => !d.TryGetValue(c, out var v) || string.IsNullOrWhiteSpace(v))) return "missing-cols";
        var vat = Vats.FirstOrDefault(v => Same(v, d[Vat]));
        if (vat is null) return "invalid-vat";
        d[Vat] = vat;
        var unit = QtyUnits.FirstOrDefault(u => Same(u, d[QtyUnit]));
        if (unit is null) return "invalid-quantity-unit";
        d[QtyUnit] = unit;
        foreach (var c in new[] { Price, Buy, Qty })
        {
            if (!d.TryGetValue(c, out var raw)) continue;
            if (Num(raw) is not { } n || (c != Qty && n < 0)) return "invalid-values";
            d[c] = raw.Contains('.') ? raw : raw.Replace(',', '.');
        }
        return null;
    }
}

/// <summary>Query-string and date helpers shared by the part-2 route files.</summary>
public static class Q
{
    public static string? Str(HttpContext ctx, string key)
    {
        var v = ctx.Request.Query[key].ToString().Trim();
        return v == "" ? null : v;
    }
    public static long? Long(HttpContext ctx, string key) => long.TryParse(Str(ctx, key), out var v) ? v : null;
    public static int PageNo(HttpContext ctx) => int.TryParse(Str(ctx, "page"), out var p) && p > 0 ? p : 1;
    public static bool? Bool(HttpContext ctx, string key) => bool.TryParse(Str(ctx, key), out var b) ? b : null;
    public static DateOnly? Date(HttpContext ctx, string key) =>
        DateOnly.TryParseExact(Str(ctx, key), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>The server's local calendar day of a UTC instant (client and server share a machine).</summary>
    public static DateOnly LocalDay(DateTime utc) =>
        DateOnly.FromDateTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime());

    /// <summary>Both ends inclusive; a missing end is open.</summary>
    public static bool InRange(DateOnly day, DateOnly? from, DateOnly? to) =>
        (from is null || day >= from) && (to is null || day <= to);

    public static bool Has(string? hay, string needle) =>
        hay is not null && hay.Contains(needle, StringComparison.OrdinalIgnoreCase);

    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
}

public static class ProductRoutes
{
    const int MaxBatch = 50;

    static object Dto(Store s, ProductRec p, decimal unitStock) =>
        new { id = p.Id, createdAt = p.CreatedAt, data = p.Data, unitStock };

    static IEnumerable<ProductRec> Matching(Store s, long biz, string? query, bool everyColumn)
    {
        var all = s.Products.Where(p => p.BusinessId == biz);
        var q = query?.Trim() ?? "";
        if (q == "") return all;
        return all.Where(p => everyColumn
            ? p.Data.Values.Any(v => Q.Has(v, q))
            : Q.Has(p.Get(Col.Name), q) || Q.Has(p.Get(Col.Code), q) || Q.Has(p.Get(Col.Barcode), q));
    }

    /// <summary>POS order: exact code/barcode first, then names starting with the query, then by name.</summary>
    static IEnumerable<ProductRec> PosOrder(IEnumerable<ProductRec> items, string q) => items
        .OrderBy(p => Col.Same(p.Get(Col.Code), q) || Col.Same(p.Get(Col.Barcode), q) ? 0
            : p.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
        .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id);

    static object Table(Store s, long biz, IEnumerable<ProductRec> items, int page)
    {
        var columns = s.ProductColumns(biz);
        var rows = Http.Page(items.OrderByDescending(p => p.Id), page).Select(p => new
        {
            id = p.Id, createdAt = p.CreatedAt,
            cells = columns.Select(c => p.Data.TryGetValue(c, out var v) ? v : null).ToList()
        }).ToList();
        return new { columns, products = rows };
    }

    /// <summary>Code in the URL; routing leaves an escaped slash as %2F.</summary>
    static string Unescape(string code) => code.Replace("%2F", "/").Replace("%2f", "/");

    static List<Dictionary<string, string>>? ReadRows(JsonElement? body, out string? error)
    {
        error = null;
        if (Http.FirstArray(body) is not { } arr) { error = "missing-cols"; return null; }
        if (arr.GetArrayLength() > MaxBatch) { error = "batch-too-large"; return null; }
        var rows = new List<Dictionary<string, string>>();
        foreach (var el in arr.EnumerateArray())
        {
            var d = Col.ReadData(el);
            if (d is null) { error = "invalid-values"; return null; }
            if (Col.Validate(d) is { } e) { error = e; return null; }
            rows.Add(d);
        }
        return rows;
    }

    static ProductRec NewProduct(Store s, long biz, Dictionary<string, string> data) => new()
    {
        Id = s.NextId(), BusinessId = biz, CreatedAt = DateTime.UtcNow, Data = data
    };

    public static void MapProducts(this WebApplication app)
    {
        // P1, P2: table of named columns, 50 rows a page, newest first.
        app.MapGet("api/products", (HttpContext ctx, Caller me, Store s) =>
        {
            lock (s.Lock) return Results.Ok(Table(s, me.BusinessId, Matching(s, me.BusinessId, null, false), Q.PageNo(ctx)));
        }).Allow(c => c.BusinessWide);

        app.MapGet("api/products/search", (HttpContext ctx, Caller me, Store s) =>
        {
            lock (s.Lock)
                return Results.Ok(Table(s, me.BusinessId, Matching(s, me.BusinessId, Q.Str(ctx, "query"), true), Q.PageNo(ctx)));
        }).Allow(c => c.BusinessWide);

        // P3, P4: ProductDto[]; the owner sees the stock summed over units, an employee the stock of their unit.
        app.MapGet("api/products/pos-search", (HttpContext ctx, Caller me, Store s) =>
        {
            var q = Q.Str(ctx, "query") ?? "";
            lock (s.Lock)
                return Results.Ok(Http.Page(PosOrder(Matching(s, me.BusinessId, q, false), q), Q.PageNo(ctx))
                    .Select(p => Dto(s, p, s.StockTotal(me.BusinessId, p.Id))).ToList());
        }).Allow(c => c.BusinessWide);

        app.MapGet("api/products/employee/pos-search", (HttpContext ctx, Caller me, Store s) =>
        {
            var q = Q.Str(ctx, "query") ?? "";
            lock (s.Lock)
                return Results.Ok(Http.Page(PosOrder(Matching(s, me.BusinessId, q, false), q), Q.PageNo(ctx))
                    .Select(p => Dto(s, p, s.StockAt(me.BusinessId, p.Id, me.UnitId))).ToList());
        }).Allow(c => c.IsEmployee);

        // P5, P6: one product by Kodi or Barkodi, or 404.
        app.MapGet("api/products/{code}", (string code, Caller me, Store s) =>
        {
            lock (s.Lock)
                return s.ProductByCode(me.BusinessId, Unescape(code)) is { } p
                    ? Results.Ok(Dto(s, p, s.StockTotal(me.BusinessId, p.Id)))
                    : Http.Err(404, "product-not-found");
        }).Allow(c => c.BusinessWide);

        app.MapGet("api/products/employee/{code}", (string code, Caller me, Store s) =>
        {
            lock (s.Lock)
                return s.ProductByCode(me.BusinessId, Unescape(code)) is { } p
                    ? Results.Ok(Dto(s, p, s.StockAt(me.BusinessId, p.Id, me.UnitId)))
                    : Http.Err(404, "product-not-found");
        }).Allow(c => c.IsEmployee);

        // P7: batch import (≤ 50). Invalid rows reject the batch; duplicates (Kodi or Barkodi already
        // used in the business, or earlier in the batch) are skipped and reported.
        app.MapPost("api/products", async (HttpContext ctx, Caller me, Store s) =>
        {
            var rows = ReadRows(await ctx.ReadJson(), out var error);
            if (rows is null) return Http.Err(400, error!);
            lock (s.Lock)
            {
                int inserted = 0;
                var skipped = new List<object>();
                foreach (var d in rows)
                {
                    var fields = new List<string>();
                    var mine = s.Products.Where(p => p.BusinessId == me.BusinessId).ToList();
                    if (mine.Any(p => Col.Same(p.Get(Col.Code), d[Col.Code]))) fields.Add("code");
                    if (mine.Any(p => Col.Same(p.Get(Col.Barcode), d[Col.Barcode]))) fields.Add("barcode");
                    if (fields.Count > 0)
                    {
                        skipped.Add(new { code = d[Col.Code], barcode = d[Col.Barcode], reason = "duplicate", fields });
                        continue;
                    }
                    s.Products.Add(NewProduct(s, me.BusinessId, d));
                    inserted++;
                }
                return Results.Ok(new { inserted, skipped = skipped.Count, skippedItems = skipped });
            }
        }).Allow(c => c.BusinessWide);

        // P8: upsert by Kodi (or Barkodi). Found: merge the given columns (updated / skipped when
        // nothing changed). Not found: insert. Code and barcode pointing at two products: skipped.
        app.MapPost("api/products/prices", async (HttpContext ctx, Caller me, Store s) =>
        {
            var rows = ReadRows(await ctx.ReadJson(), out var error);
            if (rows is null) return Http.Err(400, error!);
            lock (s.Lock)
            {
                int updated = 0, inserted = 0, skipped = 0;
                foreach (var d in rows)
                {
                    var mine = s.Products.Where(p => p.BusinessId == me.BusinessId).ToList();
                    var byCode = mine.FirstOrDefault(p => Col.Same(p.Get(Col.Code), d[Col.Code]));
                    var byBarcode = mine.FirstOrDefault(p => Col.Same(p.Get(Col.Barcode), d[Col.Barcode]));
                    if (byCode is not null && byBarcode is not null && byCode != byBarcode) { skipped++; continue; }
                    var target = byCode ?? byBarcode;
                    if (target is null) { s.Products.Add(NewProduct(s, me.BusinessId, d)); inserted++; continue; }
                    var changed = false;
                    foreach (var (k, v) in d)
                        if (!target.Data.TryGetValue(k, out var old) || old != v) { target.Data[k] = v; changed = true; }
                    if (changed) updated++; else skipped++;
                }
                return Results.Ok(new { updated, inserted, skipped });
            }
        }).Allow(c => c.BusinessWide);

        // P9: replaces the product's data.
        app.MapPut("api/products/{id:long}", async (long id, HttpContext ctx, Caller me, Store s) =>
        {
            var body = await ctx.ReadJson();
            var el = body is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty("data", out var x) ? x : body;
            if (el is not { } e || Col.ReadData(e) is not { } d) return Http.Err(400, "invalid-values");
            if (Col.Validate(d) is { } err) return Http.Err(400, err);
            lock (s.Lock)
            {
                if (s.Product(me.BusinessId, id) is not { } p) return Http.Err(404, "product-not-found");
                var others = s.Products.Where(o => o.BusinessId == me.BusinessId && o.Id != id).ToList();
                if (others.Any(o => Col.Same(o.Get(Col.Code), d[Col.Code]) || Col.Same(o.Get(Col.Barcode), d[Col.Barcode])))
                    return Http.Err(409, "product-exists");
                p.Data = d;
                return Results.Ok(Dto(s, p, s.StockTotal(me.BusinessId, p.Id)));
            }
        }).Allow(c => c.BusinessWide);

        // P10: body {ids}; removes the products and their unit-stock rows.
        app.MapDelete("api/products", async (HttpContext ctx, Caller me, Store s) =>
        {
            var ids = Http.ReadIds(await ctx.ReadJson()).ToHashSet();
            lock (s.Lock)
            {
                var deleted = s.Products.RemoveAll(p => p.BusinessId == me.BusinessId && ids.Contains(p.Id));
                s.Stock.RemoveAll(r => r.BusinessId == me.BusinessId && ids.Contains(r.ProductId));
                return Results.Ok(new { deleted });
            }
        }).Allow(c => c.BusinessWide);
    }
}
