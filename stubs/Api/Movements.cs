// Stand-in for the SyreLia REST API, written from the client's calls (contract §12).
// Internal movements: stock moved from one unit to another, list with filters, export data
// (MovementExportResponse), exported flag.
namespace SyreLiaApi;

public class MovementRec
{
    public long Id, BusinessId, FromUnitId, ToUnitId; public long? EmployeeId; public DateTime CreatedAt; public bool Exported;
    public List<MovementLineRec> Lines = new();
}

public class MovementLineRec
{
    public long ProductId; public string Code = "", Barcode = "", Name = ""; public double Quantity; public decimal PurchasePrice;
}

public sealed partial class Store
{
    public readonly List<MovementRec> Movements = new();
}

public record MovementProductBody(long? ProductId, double? Quantity);
public record NewMovementBody(long? FromUnitId, long? ToUnitId, List<MovementProductBody>? Products);

public static class MovementRoutes
{
    static string Qty(double q) => q.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    static object ExportData(Store s, MovementRec m) => new
    {
        fromCity = s.Unit(m.BusinessId, m.FromUnitId)?.City ?? "",
        toCity = s.Unit(m.BusinessId, m.ToUnitId)?.City ?? "",
        lines = m.Lines.Select(l => new { barcode = l.Barcode, name = l.Name, quantity = l.Quantity, purchasePrice = l.PurchasePrice }).ToList()
    };

    static object ListItem(Store s, MovementRec m) => new
    {
        id = m.Id, createdAt = m.CreatedAt,
        fromUnitId = m.FromUnitId, fromUnitName = s.UnitName(m.BusinessId, m.FromUnitId) ?? "",
        toUnitId = m.ToUnitId, toUnitName = s.UnitName(m.BusinessId, m.ToUnitId) ?? "",
        employeeId = m.EmployeeId, employeeName = m.EmployeeId is null ? Store.OwnerName : s.EmployeeName(m.BusinessId, m.EmployeeId) ?? "",
        exported = m.Exported,
        lines = m.Lines.Select(l => new
        {
            productId = l.ProductId, code = l.Code, barcode = l.Barcode, name = l.Name, quantity = l.Quantity,
            lineText = $"{l.Name} × {Qty(l.Quantity)}"
        }).ToList()
    };

    /// <summary>Business-wide, or (manager) movements from or to the manager's unit.</summary>
    static IEnumerable<MovementRec> Scope(Store s, Caller me, bool unitScoped) => s.Movements.Where(m => m.BusinessId == me.BusinessId
        && (!unitScoped || me.UnitId is not null && (m.FromUnitId == me.UnitId || m.ToUnitId == me.UnitId)));

    static IResult List(HttpContext ctx, Caller me, Store s, bool unitScoped)
    {
        DateOnly? from = Q.Date(ctx, "from"), to = Q.Date(ctx, "to");
        var employeeId = Q.Long(ctx, "employeeId");
        var exported = Q.Bool(ctx, "exported");
        var q = Q.Str(ctx, "query");
        long? fromUnit = unitScoped ? null : Q.Long(ctx, "fromUnitId"), toUnit = unitScoped ? null : Q.Long(ctx, "toUnitId");
        lock (s.Lock)
        {
            var items = Scope(s, me, unitScoped).Where(m =>
                    Q.InRange(Q.LocalDay(m.CreatedAt), from, to)
                    && (employeeId is null || m.EmployeeId == employeeId)
                    && (exported is null || m.Exported == exported)
                    && (fromUnit is null || m.FromUnitId == fromUnit)
                    && (toUnit is null || m.ToUnitId == toUnit)
                    && (q is null || m.Id.ToString() == q.TrimStart('#')
                        || Q.Has(s.UnitName(m.BusinessId, m.FromUnitId), q) || Q.Has(s.UnitName(m.BusinessId, m.ToUnitId), q)
                        || Q.Has(s.EmployeeName(m.BusinessId, m.EmployeeId), q)
                        || m.Lines.Any(l => Q.Has(l.Name, q) || Q.Has(l.Code, q) || Q.Has(l.Barcode, q))))
                .OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id);
            return Results.Ok(Http.Page(items, Q.PageNo(ctx)).Select(m => ListItem(s, m)).ToList());
        }
    }

    /// <summary>Validates, moves the stock (source must hold enough) and returns the export data.</summary>
    static IResult Create(NewMovementBody b, Caller me, Store s, long? fromUnitId)
    {
        var products = b.Products ?? [];
        if (fromUnitId is null || b.ToUnitId is null) return Http.Err(400, "unit-required");
        if (fromUnitId == b.ToUnitId) return Http.Err(400, "same-unit");
        if (products.Count == 0) return Http.Err(400, "no-products");
        if (products.Any(p => p.ProductId is null || p.Quantity is not > 0 || double.IsInfinity(p.Quantity.Value)))
            return Http.Err(400, "invalid-quantity");
        if (products.GroupBy(p => p.ProductId).Any(g => g.Count() > 1)) return Http.Err(400, "duplicate-products");
        lock (s.Lock)
        {
            if (s.Unit(me.BusinessId, fromUnitId) is null || s.Unit(me.BusinessId, b.ToUnitId) is null) return Http.Err(400, "unit-not-found");
            var lines = new List<(ProductRec P, double Q)>();
            foreach (var item in products)
            {
                if (s.Product(me.BusinessId, item.ProductId!.Value) is not { } p) return Http.Err(400, "product-not-found");
                if (!Col.StepOk(item.Quantity!.Value, p.Get(Col.QtyUnit))) return Http.Err(400, "invalid-quantity-step");
                if (s.StockAt(me.BusinessId, p.Id, fromUnitId) < (decimal)item.Quantity.Value) return Http.Err(400, "insufficient-stock");
                lines.Add((p, item.Quantity.Value));
            }
            var m = new MovementRec
            {
                Id = s.NextId(), BusinessId = me.BusinessId, FromUnitId = fromUnitId.Value, ToUnitId = b.ToUnitId.Value,
                EmployeeId = me.EmployeeId, CreatedAt = DateTime.UtcNow
            };
            foreach (var (p, q) in lines)
            {
                s.AddStock(me.BusinessId, p.Id, m.FromUnitId, -(decimal)q);
                s.AddStock(me.BusinessId, p.Id, m.ToUnitId, (decimal)q);
                m.Lines.Add(new MovementLineRec
                {
                    ProductId = p.Id, Code = p.Get(Col.Code), Barcode = p.Get(Col.Barcode), Name = p.Name, Quantity = q,
                    PurchasePrice = Col.Num(p.Get(Col.Buy)) ?? 0
                });
            }
            s.Movements.Add(m);
            return Results.Json(ExportData(s, m), statusCode: 201);
        }
    }

    static IResult MarkExported(long id, Caller me, Store s, bool unitScoped, bool withData)
    {
        lock (s.Lock)
        {
            if (Scope(s, me, unitScoped).FirstOrDefault(m => m.Id == id) is not { } m) return Http.Err(404, "movement-not-found");
            m.Exported = true;
            return Results.Ok(withData ? ExportData(s, m) : new { id = m.Id, exported = true });
        }
    }

    public static void MapMovements(this WebApplication app)
    {
        app.MapGet("api/movements", (HttpContext ctx, Caller me, Store s) => List(ctx, me, s, false)).Allow(c => c.BusinessWide);
        app.MapGet("api/movements/manager", (HttpContext ctx, Caller me, Store s) => List(ctx, me, s, true)).Allow(c => c.IsManager);

        app.MapPost("api/movements", (NewMovementBody b, Caller me, Store s) => Create(b, me, s, b.FromUnitId)).Allow(c => c.BusinessWide);
        // Employees move out of their own unit.
        app.MapPost("api/movements/employee", (NewMovementBody b, Caller me, Store s) => Create(b, me, s, me.UnitId)).Allow(c => c.IsEmployee);

        app.MapPatch("api/movements/{id:long}/export", (long id, Caller me, Store s) => MarkExported(id, me, s, false, false)).Allow(c => c.BusinessWide);
        app.MapPatch("api/movements/manager/{id:long}/export", (long id, Caller me, Store s) => MarkExported(id, me, s, true, false)).Allow(c => c.IsManager);
        app.MapPost("api/movements/{id:long}/export-data", (long id, Caller me, Store s) => MarkExported(id, me, s, false, true)).Allow(c => c.BusinessWide);
        app.MapPost("api/movements/manager/{id:long}/export-data", (long id, Caller me, Store s) => MarkExported(id, me, s, true, true)).Allow(c => c.IsManager);
    }
}
