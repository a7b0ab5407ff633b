// Stand-in for the SyreLia REST API, written from the client's calls (contract §7).
// Bills from the POS body (line totals, discounts, cash/card/combined checks, stock taken from the
// unit, cash recorded on the unit's register), bill lists with filters, exported flag, export data,
// delete reversing stock and cash; the one-line sale, the manager's `values` bill, the sales list.
using System.Text.Json;

namespace SyreLiaApi;

public class BillRec
{
    public long Id, BusinessId; public DateTime CreatedAt; public long? ClientId; public string ClientName = "";
    public long? EmployeeId, UnitId; public int PaymentType; public decimal Gross, Total;
    public decimal? CashAmount, CardAmount; public bool Exported; public long? CashMoveId;
    public List<BillLineRec> Lines = new();
}

/// <summary>One sold product. Total is the net line total; UnitPrice the price before discount.</summary>
public class BillLineRec
{
    public long Id, ProductId; public string Code = "", Barcode = "", Name = ""; public double Quantity, Vat;
    public decimal UnitPrice, DiscountPercent, Gross, Total; public bool FromUnitStock, FromSasia;
}

public sealed partial class Store
{
    public readonly List<BillRec> Bills = new();
    public const string WalkIn = "Klient Rastesor", OwnerName = "Pronari";

    public string BillClientName(BillRec b) => Client(b.BusinessId, b.ClientId)?.Name ?? b.ClientName;
    public string BillEmployeeName(BillRec b) => b.EmployeeId is null ? OwnerName : EmployeeName(b.BusinessId, b.EmployeeId) ?? "";
}

/// <summary>One requested line. Net null = sell at the catalog price with no discount.</summary>
public record LineIn(string? Code, double? Quantity, decimal? Net, decimal? Discount, int? PaymentType);

public record BillLineBody(string? Code, double? Quantity, int? PaymentType, decimal? EffectivePrice, decimal? EffectiveDiscount);
public record BillBody(long? ClientId, long? EmployeeId, long? UnitId, bool? Exported, decimal? CashAmount, decimal? CardAmount, List<BillLineBody>? Lines);
public record SaleBody(string? Code, double? Quantity, long? ClientId, int? PaymentType);

public static class SalesRoutes
{
    /// <summary>Validates, prices and stores a bill, takes the stock and records the cash part. Error = code[:detail].</summary>
    public static (BillRec? Bill, string? Error) CreateBill(Store s, long biz, long? unitId, long? employeeId, long? clientId,
        int paymentType, decimal? cash, decimal? card, bool exported, List<LineIn> lines)
    {
        if (lines.Count == 0) return (null, "no-products");
        if (paymentType is < 0 or > 2 || lines.Any(l => l.PaymentType is { } pt && pt != paymentType)) return (null, "invalid-line");
        if (lines.Any(l => string.IsNullOrWhiteSpace(l.Code) || l.Quantity is not { } q || double.IsNaN(q) || double.IsInfinity(q) || q <= 0
                || l.Net < 0 || l.Discount is < 0 or > 100))
            return (null, "invalid-line");
        UnitRec? unit = null;
        if (unitId is not null && (unit = s.Unit(biz, unitId)) is null) return (null, "unit-not-found");
        ClientRec? client = null;
        if (clientId is { } cid && cid != 0 && (client = s.Client(biz, cid)) is null) return (null, "client-not-found");

        var resolved = new List<(ProductRec P, LineIn L)>();
        foreach (var l in lines)
        {
            if (s.ProductByCode(biz, l.Code) is not { } p) return (null, $"product-not-found:{l.Code!.Trim()}");
            if (!Col.StepOk(l.Quantity!.Value, p.Get(Col.QtyUnit))) return (null, $"invalid-quantity-step:{p.Name}");
            resolved.Add((p, l));
        }
        // Stock: the unit's row when it exists (no row = not tracked there); a sale with no unit checks a numeric Sasia.
        foreach (var g in resolved.GroupBy(x => x.P))
        {
            var need = g.Sum(x => (decimal)x.L.Quantity!.Value);
            var have = unit is not null ? s.StockRow(biz, g.Key.Id, unit.Id)?.Quantity : Col.Num(g.Key.Get(Col.Qty));
            if (have is { } h && h < need) return (null, $"invalid-quantity:{g.Key.Name}");
        }

        var bill = new BillRec
        {
            Id = s.NextId(), BusinessId = biz, CreatedAt = DateTime.UtcNow, ClientId = client?.Id,
            ClientName = client?.Name ?? Store.WalkIn, EmployeeId = employeeId, UnitId = unit?.Id,
            PaymentType = paymentType, Exported = exported
        };
        foreach (var (p, l) in resolved)
        {
            var qty = l.Quantity!.Value;
            var catalog = Col.Num(p.Get(Col.Price)) ?? 0;
            var disc = l.Discount ?? 0;
            decimal unitPrice, net;
            if (l.Net is { } n)
            {
                net = decimal.Round(n, 2);
                unitPrice = disc < 100 ? net / ((decimal)qty * (1 - disc / 100)) : catalog;
            }
            else
            {
                unitPrice = catalog;
                net = decimal.Round(catalog * (decimal)qty * (1 - disc / 100), 2);
            }
            unitPrice = decimal.Round(unitPrice, 4);
            var gross = decimal.Round(unitPrice * (decimal)qty, 2);
            bill.Lines.Add(new BillLineRec
            {
                Id = s.NextId(), ProductId = p.Id, Code = p.Get(Col.Code), Barcode = p.Get(Col.Barcode), Name = p.Name,
                Quantity = qty, Vat = Col.VatRate(p.Get(Col.Vat)), UnitPrice = unitPrice,
                DiscountPercent = decimal.Round(disc, 4), Gross = gross, Total = net
            });
        }
        bill.Total = bill.Lines.Sum(x => x.Total);
        bill.Gross = bill.Lines.Sum(x => x.Gross);

        decimal cashPart;
        switch (paymentType)
        {
            case 0: cashPart = bill.Total; bill.CashAmount = bill.Total; bill.CardAmount = 0; break;
            case 1: cashPart = 0; bill.CashAmount = 0; bill.CardAmount = bill.Total; break;
            default:
                if (cash is not { } c || card is not { } k || c < 0 || k < 0) return (null, "invalid-payment-amount");
                if (k > bill.Total) return (null, "invalid-card-amount");
                if (c + k < bill.Total - 0.005m) return (null, "insufficient-payment");
                cashPart = bill.Total - k; bill.CashAmount = cashPart; bill.CardAmount = k;
                break;
        }

        foreach (var (line, p) in bill.Lines.Zip(resolved.Select(x => x.P)))
        {
            var q = (decimal)line.Quantity;
            if (unit is not null && s.StockRow(biz, p.Id, unit.Id) is { } row)
            {
                row.Quantity -= q; row.UpdatedAt = DateTime.UtcNow; line.FromUnitStock = true;
            }
            line.FromSasia = Store.AdjustSasia(p, q);
        }
        s.Bills.Add(bill);
        bill.CashMoveId = s.RecordCashSale(biz, bill.UnitId, cashPart, employeeId, bill.Id);
        return (bill, null);
    }

    static void DeleteBill(Store s, BillRec b)
    {
        foreach (var line in b.Lines)
        {
            if (s.Product(b.BusinessId, line.ProductId) is not { } p) continue;
            var q = (decimal)line.Quantity;
            if (line.FromUnitStock && b.UnitId is { } u) s.AddStock(b.BusinessId, p.Id, u, q);
            if (line.FromSasia) Store.AdjustSasia(p, -q);
        }
        s.ReverseCashSale(b.CashMoveId);
        s.Bills.Remove(b);
    }

    static List<LineIn> Lines(BillBody b) =>
        (b.Lines ?? []).Select(l => new LineIn(l.Code, l.Quantity, l.EffectivePrice, l.EffectiveDiscount, l.PaymentType)).ToList();

    static IResult Created(BillRec? bill, string? err) =>
        bill is null ? Http.Err(400, err!) : Results.Json(new { id = bill.Id, total = bill.Total }, statusCode: 201);

    /// <summary>The manager's {values} rows as a bill at catalog prices (one client for the whole bill).</summary>
    static BillBody ValuesBill(List<SaleBody> values)
    {
        if (values.Select(v => v.ClientId).Distinct().Count() > 1) throw new InvalidOperationException();
        return new BillBody(values.FirstOrDefault()?.ClientId, null, null, false, null, null,
            values.Select(v => new BillLineBody(v.Code, v.Quantity, v.PaymentType ?? 0, null, 0)).ToList());
    }

    static int PayType(List<LineIn> lines) => lines.FirstOrDefault()?.PaymentType ?? 0;

    /// <summary>Bills the caller may see on a route: business-wide, or one unit (manager/employee routes).</summary>
    static IEnumerable<BillRec> Scope(Store s, Caller me, bool unitScoped) =>
        s.Bills.Where(b => b.BusinessId == me.BusinessId && (!unitScoped || me.UnitId is not null && b.UnitId == me.UnitId));

    static object ListItem(Store s, BillRec b) => new
    {
        id = b.Id, createdAt = b.CreatedAt, total = b.Total, exportedToSpreadSheet = b.Exported,
        clientName = s.BillClientName(b), unitName = s.UnitName(b.BusinessId, b.UnitId) ?? "",
        employeeName = s.BillEmployeeName(b), cashAmount = b.CashAmount, cardAmount = b.CardAmount
    };

    static IResult ListBills(HttpContext ctx, Caller me, Store s, bool unitScoped)
    {
        DateOnly? from = Q.Date(ctx, "from"), to = Q.Date(ctx, "to");
        var employeeId = Q.Long(ctx, "employeeId");
        var unitId = unitScoped ? null : Q.Long(ctx, "unitId");
        var exported = Q.Bool(ctx, "exported");
        var search = Q.Str(ctx, "search");
        lock (s.Lock)
        {
            var items = Scope(s, me, unitScoped).Where(b =>
                    Q.InRange(Q.LocalDay(b.CreatedAt), from, to)
                    && (employeeId is null || b.EmployeeId == employeeId)
                    && (unitId is null || b.UnitId == unitId)
                    && (exported is null || b.Exported == exported)
                    && (search is null || b.Id.ToString() == search.TrimStart('#') || Q.Has(s.BillClientName(b), search)
                        || Q.Has(s.BillEmployeeName(b), search)))
                .OrderByDescending(b => b.CreatedAt).ThenByDescending(b => b.Id);
            return Results.Ok(new { bills = Http.Page(items, Q.PageNo(ctx)).Select(b => ListItem(s, b)).ToList() });
        }
    }

    static async Task<IResult> PatchExported(HttpContext ctx, Caller me, Store s, bool unitScoped)
    {
        var body = await ctx.ReadJson();
        if (body is not { ValueKind: JsonValueKind.Object } o) return Http.Err(400, "invalid-body");
        long? id = null;
        foreach (var key in new[] { "salesDataId", "billsId", "billId", "id" })
            if (o.TryGetProperty(key, out var v) && v.TryGetInt64(out var n)) { id = n; break; }
        var flag = o.TryGetProperty("exportedToSpreadSheet", out var f) && f.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? f.GetBoolean() : true;
        lock (s.Lock)
        {
            if (Scope(s, me, unitScoped).FirstOrDefault(b => b.Id == id) is not { } bill) return Http.Err(404, "bill-not-found");
            bill.Exported = flag;
            return Results.Ok(new { id = bill.Id, exportedToSpreadSheet = bill.Exported });
        }
    }

    /// <summary>BillExportResponse; also marks the bill exported. Price = unit price before discount, vat = rate.</summary>
    static IResult Export(long id, Caller me, Store s, bool unitScoped)
    {
        lock (s.Lock)
        {
            if (Scope(s, me, unitScoped).FirstOrDefault(b => b.Id == id) is not { } bill) return Http.Err(404, "bill-not-found");
            if (bill.Lines.Count == 0) return Http.Err(400, "bill-has-no-sales");
            bill.Exported = true;
            return Results.Ok(new
            {
                billId = bill.Id, createdAt = bill.CreatedAt,
                discountPercent = bill.Gross > 0 ? decimal.Round((1 - bill.Total / bill.Gross) * 100, 4) : 0,
                lines = bill.Lines.Select(l => new
                {
                    barcode = l.Barcode, quantity = l.Quantity, price = (double)l.UnitPrice, vat = l.Vat,
                    discountPercent = l.DiscountPercent
                }).ToList()
            });
        }
    }

    static IResult Delete(long id, Caller me, Store s, bool unitScoped)
    {
        lock (s.Lock)
        {
            if (Scope(s, me, unitScoped).FirstOrDefault(b => b.Id == id) is not { } bill) return Http.Err(404, "bill-not-found");
            DeleteBill(s, bill);
            return Results.NoContent();
        }
    }

    /// <summary>SaleResponse: one entry per bill line, newest first, 50 a page.</summary>
    static IResult SalesList(HttpContext ctx, Caller me, Store s, bool unitScoped)
    {
        lock (s.Lock)
        {
            var entries = Scope(s, me, unitScoped).OrderByDescending(b => b.CreatedAt).ThenByDescending(b => b.Id)
                .SelectMany(b => b.Lines.Select(l => (b, l)));
            var salesList = Http.Page(entries, Q.PageNo(ctx)).Select(x =>
            {
                var p = s.Product(me.BusinessId, x.l.ProductId);
                return new
                {
                    clientName = s.BillClientName(x.b), paymentType = x.b.PaymentType,
                    sale = new
                    {
                        id = x.l.Id, userId = x.b.EmployeeId ?? 0, productCode = x.l.Code, productBarCode = x.l.Barcode,
                        quantity = x.l.Quantity, createdAt = x.b.CreatedAt
                    },
                    product = p is null ? null : new { id = p.Id, createdAt = p.CreatedAt, data = p.Data }
                };
            }).ToList();
            return Results.Ok(new { salesList, columns = s.ProductColumns(me.BusinessId) });
        }
    }

    public static void MapSales(this WebApplication app)
    {
        // B1-B3
        app.MapGet("api/sales/bills", (HttpContext ctx, Caller me, Store s) => ListBills(ctx, me, s, false)).Allow(c => c.BusinessWide);
        app.MapGet("api/sales/manager/bills", (HttpContext ctx, Caller me, Store s) => ListBills(ctx, me, s, true)).Allow(c => c.IsManager);
        app.MapGet("api/sales/employee/bills", (HttpContext ctx, Caller me, Store s) => ListBills(ctx, me, s, true)).Allow(c => c.IsEmployee);

        // B4: owner's POS bill in the unit it chose; employeeId = the employee identified in POS.
        app.MapPost("api/sales/bills", (BillBody b, Caller me, Store s) =>
        {
            if (b.UnitId is null) return Http.Err(400, "unit-required");
            lock (s.Lock)
            {
                var employeeId = me.IsEmployee ? me.EmployeeId : s.Employee(me.BusinessId, b.EmployeeId)?.Id;
                var lines = Lines(b);
                var (bill, err) = CreateBill(s, me.BusinessId, b.UnitId, employeeId, b.ClientId, PayType(lines),
                    b.CashAmount, b.CardAmount, b.Exported ?? false, lines);
                return Created(bill, err);
            }
        }).Allow(c => c.BusinessWide);

        // B5: employee's bill, in the employee's unit.
        app.MapPost("api/sales/employee/bills", (BillBody b, Caller me, Store s) =>
        {
            var unitId = me.UnitId ?? b.UnitId;
            if (unitId is null) return Http.Err(400, "unit-required");
            lock (s.Lock)
            {
                var lines = Lines(b);
                var (bill, err) = CreateBill(s, me.BusinessId, unitId, me.EmployeeId, b.ClientId, PayType(lines),
                    b.CashAmount, b.CardAmount, b.Exported ?? false, lines);
                return Created(bill, err);
            }
        }).Allow(c => c.IsEmployee);

        // B6
        app.MapPatch("api/sales/bills", (HttpContext ctx, Caller me, Store s) => PatchExported(ctx, me, s, false)).Allow(c => c.BusinessWide);
        app.MapPatch("api/sales/manager/bills", (HttpContext ctx, Caller me, Store s) => PatchExported(ctx, me, s, true)).Allow(c => c.IsManager);
        app.MapPatch("api/sales/employee/bills", (HttpContext ctx, Caller me, Store s) => PatchExported(ctx, me, s, true)).Allow(c => c.IsEmployee);

        // B7
        app.MapGet("api/sales/bills/{id:long}/export", (long id, Caller me, Store s) => Export(id, me, s, false)).Allow(c => c.BusinessWide);
        app.MapGet("api/sales/manager/bills/{id:long}/export", (long id, Caller me, Store s) => Export(id, me, s, true)).Allow(c => c.IsManager);
        app.MapGet("api/sales/employee/bills/{id:long}/export", (long id, Caller me, Store s) => Export(id, me, s, true)).Allow(c => c.IsEmployee);

        // B8: Regular employees get 403 from the filter.
        app.MapDelete("api/sales/bills/{id:long}", (long id, Caller me, Store s) => Delete(id, me, s, false)).Allow(c => c.BusinessWide);
        app.MapDelete("api/sales/manager/bills/{id:long}", (long id, Caller me, Store s) => Delete(id, me, s, true)).Allow(c => c.IsManager);

        // SL1, SL2
        app.MapGet("api/sales", (HttpContext ctx, Caller me, Store s) => SalesList(ctx, me, s, false)).Allow(c => c.BusinessWide);
        app.MapGet("api/sales/manager", (HttpContext ctx, Caller me, Store s) => SalesList(ctx, me, s, true)).Allow(c => c.IsManager);

        // SL3: one line at the catalog price, no unit (stock: numeric Sasia only). Combined has no amounts here → 400.
        app.MapPost("api/sales", (SaleBody b, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var (bill, err) = CreateBill(s, me.BusinessId, null, me.EmployeeId, b.ClientId, b.PaymentType ?? 0, null, null, false,
                    [new LineIn(b.Code, b.Quantity, null, 0, b.PaymentType)]);
                return Created(bill, err);
            }
        }).Allow(c => c.BusinessWide);

        // SL4: {values:[{code, quantity, clientId, paymentType}]} at catalog prices, in the manager's unit
        // (a POS body with `lines` is accepted too).
        app.MapPost("api/sales/manager/bills", async (HttpContext ctx, Caller me, Store s) =>
        {
            if (me.UnitId is null) return Http.Err(400, "manager-has-no-unit");
            var body = await ctx.ReadJson();
            if (body is not { ValueKind: JsonValueKind.Object } o) return Http.Err(400, "no-products");
            BillBody bb;
            try
            {
                bb = o.TryGetProperty("lines", out _)
                    ? o.Deserialize<BillBody>(Q.Web)!
                    : ValuesBill(Http.FirstArray(o) is { } arr ? arr.Deserialize<List<SaleBody>>(Q.Web) ?? [] : []);
            }
            catch (JsonException) { return Http.Err(400, "invalid-line"); }
            catch (InvalidOperationException) { return Http.Err(400, "invalid-line"); }
            lock (s.Lock)
            {
                var lines = Lines(bb);
                var (bill, err) = CreateBill(s, me.BusinessId, me.UnitId, me.EmployeeId, bb.ClientId, PayType(lines),
                    bb.CashAmount, bb.CardAmount, bb.Exported ?? false, lines);
                return Created(bill, err);
            }
        }).Allow(c => c.IsManager);
    }
}
