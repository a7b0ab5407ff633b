// Stand-in for the SyreLia REST API, written from the client's calls (contract §5.4).
// Stock per product per unit: list/search as groups, create one row, absolute batch save with
// totals, spreadsheet import by barcode with dryRun.
using System.Text.Json;

namespace SyreLiaApi;

public class StockRec
{
    public long BusinessId, ProductId, UnitId; public decimal Quantity; public DateTime CreatedAt, UpdatedAt;
}

public sealed partial class Store
{
    public readonly List<StockRec> Stock = new();

    public StockRec? StockRow(long businessId, long productId, long? unitId) =>
        Stock.FirstOrDefault(r => r.BusinessId == businessId && r.ProductId == productId && r.UnitId == unitId);

    public decimal StockTotal(long businessId, long productId) =>
        Stock.Where(r => r.BusinessId == businessId && r.ProductId == productId).Sum(r => r.Quantity);

    public decimal StockAt(long businessId, long productId, long? unitId) => StockRow(businessId, productId, unitId)?.Quantity ?? 0;

    /// <summary>Sets an absolute quantity; returns "created", "updated" or "unchanged".</summary>
    public string SetStock(long businessId, long productId, long unitId, decimal quantity, bool write = true)
    {
        var row = StockRow(businessId, productId, unitId);
        if (row is null)
        {
            if (write) Stock.Add(new StockRec { BusinessId = businessId, ProductId = productId, UnitId = unitId, Quantity = quantity, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            return "created";
        }
        if (row.Quantity == quantity) return "unchanged";
        if (write) { row.Quantity = quantity; row.UpdatedAt = DateTime.UtcNow; }
        return "updated";
    }

    /// <summary>Adds (or with a negative delta removes) stock, creating the row when missing.</summary>
    public void AddStock(long businessId, long productId, long unitId, decimal delta)
    {
        var row = StockRow(businessId, productId, unitId);
        if (row is null) Stock.Add(new StockRec { BusinessId = businessId, ProductId = productId, UnitId = unitId, Quantity = delta, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
        else { row.Quantity += delta; row.UpdatedAt = DateTime.UtcNow; }
    }
}

public record StockItemBody(long? ProductId, long? UnitId, decimal? Quantity);
public record StockSaveBody(List<StockItemBody>? Items);
public record StockImportItem(string? Barcode, Dictionary<string, decimal?>? Quantities);
public record StockImportBody(bool DryRun, Dictionary<string, long?>? ColumnMap, List<StockImportItem>? Items);

public static class UnitStockRoutes
{
    const int MaxBatch = 50;

    static bool ValidQty(decimal? q) => q is { } v && v >= 0 && Col.MaxDecimals(v, 3);

    static List<object> Groups(Store s, long biz, string? query, int page)
    {
        var q = query?.Trim() ?? "";
        var stocked = s.Stock.Where(r => r.BusinessId == biz).Select(r => r.ProductId).ToHashSet();
        var products = s.Products.Where(p => p.BusinessId == biz && stocked.Contains(p.Id)
                && (q == "" || Q.Has(p.Name, q) || Q.Has(p.Get(Col.Code), q) || Q.Has(p.Get(Col.Barcode), q)))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id);
        return Http.Page(products, page).Select(p =>
        {
            var lines = s.Stock.Where(r => r.BusinessId == biz && r.ProductId == p.Id)
                .Select(r => (row: r, unit: s.Unit(biz, r.UnitId)))
                .OrderBy(x => x.unit?.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => new { unitId = x.row.UnitId, name = x.unit?.Name, city = x.unit?.City, quantity = x.row.Quantity })
                .ToList();
            return (object)new
            {
                productId = p.Id, name = p.Name, barcode = p.Get(Col.Barcode), code = p.Get(Col.Code),
                total = lines.Sum(l => l.quantity), units = lines
            };
        }).ToList();
    }

    public static void MapUnitStock(this WebApplication app)
    {
        // S1, S2: products with at least one stock row, each with all its unit lines and the total.
        app.MapGet("api/products/unit-stock", (HttpContext ctx, Caller me, Store s) =>
        {
            lock (s.Lock) return Results.Ok(Groups(s, me.BusinessId, null, Q.PageNo(ctx)));
        }).Allow(c => c.BusinessWide);

        app.MapGet("api/products/unit-stock/search", (HttpContext ctx, Caller me, Store s) =>
        {
            lock (s.Lock) return Results.Ok(Groups(s, me.BusinessId, Q.Str(ctx, "query"), Q.PageNo(ctx)));
        }).Allow(c => c.BusinessWide);

        // S3: create-only.
        app.MapPost("api/products/unit-stock", (StockItemBody b, Caller me, Store s) =>
        {
            if (!ValidQty(b.Quantity)) return Http.Err(400, "invalid-quantity");
            lock (s.Lock)
            {
                if (b.ProductId is not { } pid || s.Product(me.BusinessId, pid) is null) return Http.Err(404, "product-not-found");
                if (b.UnitId is not { } uid || s.Unit(me.BusinessId, uid) is null) return Http.Err(404, "unit-not-found");
                if (s.StockRow(me.BusinessId, pid, uid) is not null) return Http.Err(409, "stock-already-exists");
                s.SetStock(me.BusinessId, pid, uid, b.Quantity!.Value);
                return Results.Created((string?)null, new { productId = pid, unitId = uid, quantity = b.Quantity });
            }
        }).Allow(c => c.BusinessWide);

        // S4: absolute quantities, idempotent; the whole request is checked before anything is written.
        app.MapPut("api/products/unit-stock", (StockSaveBody b, Caller me, Store s) =>
        {
            var items = b.Items ?? [];
            if (items.Count > MaxBatch) return Http.Err(400, "batch-too-large");
            if (items.Any(i => !ValidQty(i.Quantity) || i.ProductId is null || i.UnitId is null)) return Http.Err(400, "invalid-quantity");
            if (items.GroupBy(i => (i.ProductId, i.UnitId)).Any(g => g.Count() > 1)) return Http.Err(400, "duplicate-items");
            lock (s.Lock)
            {
                if (items.Any(i => s.Product(me.BusinessId, i.ProductId!.Value) is null)) return Http.Err(404, "product-not-found");
                if (items.Any(i => s.Unit(me.BusinessId, i.UnitId) is null)) return Http.Err(404, "unit-not-found");
                int created = 0, updated = 0, unchanged = 0;
                foreach (var i in items)
                    switch (s.SetStock(me.BusinessId, i.ProductId!.Value, i.UnitId!.Value, i.Quantity!.Value))
                    {
                        case "created": created++; break;
                        case "updated": updated++; break;
                        default: unchanged++; break;
                    }
                var totals = items.Select(i => i.ProductId!.Value).Distinct()
                    .Select(pid => new { productId = pid, total = s.StockTotal(me.BusinessId, pid) }).ToList();
                return Results.Ok(new { created, updated, unchanged, totals });
            }
        }).Allow(c => c.BusinessWide);

        // S5: spreadsheet import. Products found by Barkodi; each mapped cell sets stock(product, unit).
        // dryRun counts without writing. Counts are per cell.
        app.MapPost("api/products/unit-stock/import", (StockImportBody b, Caller me, Store s) =>
        {
            var map = b.ColumnMap ?? new();
            var items = b.Items ?? [];
            if (items.Count > MaxBatch) return Http.Err(400, "batch-too-large");
            var linked = map.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!.Value);
            if (linked.Count == 0) return Http.Err(400, "no-linked-columns");
            if (linked.Values.Distinct().Count() != linked.Count) return Http.Err(400, "duplicate-unit-link");
            lock (s.Lock)
            {
                var bad = linked.Values.Where(u => s.Unit(me.BusinessId, u) is null).ToList();
                if (bad.Count > 0) return Http.Err(400, $"invalid-unit:{bad[0]}");
                int created = 0, updated = 0, unchanged = 0;
                var skipped = new List<object>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items)
                {
                    var barcode = item.Barcode?.Trim() ?? "";
                    if (barcode == "") { skipped.Add(new { barcode, header = (string?)null, reason = "missing-barcode" }); continue; }
                    if (!seen.Add(barcode)) { skipped.Add(new { barcode, header = (string?)null, reason = "duplicate-in-batch" }); continue; }
                    var matches = s.Products.Where(p => p.BusinessId == me.BusinessId && Col.Same(p.Get(Col.Barcode), barcode)).ToList();
                    if (matches.Count == 0) { skipped.Add(new { barcode, header = (string?)null, reason = "product-not-found" }); continue; }
                    if (matches.Count > 1) { skipped.Add(new { barcode, header = (string?)null, reason = "ambiguous-barcode" }); continue; }
                    foreach (var (header, qty) in item.Quantities ?? new())
                    {
                        if (!linked.TryGetValue(header, out var unitId) || qty is not { } q) continue;
                        if (q < 0) { skipped.Add(new { barcode, header = (string?)header, reason = "negative-quantity" }); continue; }
                        switch (s.SetStock(me.BusinessId, matches[0].Id, unitId, decimal.Round(q, 3), write: !b.DryRun))
                        {
                            case "created": created++; break;
                            case "updated": updated++; break;
                            default: unchanged++; break;
                        }
                    }
                }
                return Results.Ok(new { dryRun = b.DryRun, created, updated, unchanged, skippedItems = skipped });
            }
        }).Allow(c => c.BusinessWide);
    }
}
