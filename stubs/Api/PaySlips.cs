// Stand-in for the SyreLia REST API, written from the client's calls (contract §11).
// Pay slips (orders with a deposit): create (with a new client when asked), list with filters,
// detail, status, delete. They do not touch stock.
using System.Globalization;

namespace SyreLiaApi;

/// <summary>
/// Keeps pay slips as in-memory records in Store.PaySlips, and every route reads or changes them
/// while holding s.Lock. Each route passes a scope string ("all", "unit" or "employee") to Scope,
/// which limits the slips it sees by business and then by the caller's unit or own employee id.
/// Create checks the body before taking the lock, then finds or adds a client and stores a copy of
/// it on the slip. ClientOf falls back to that copy when Store.Client finds no client. Status is an
/// index from 0 to 4 into PaySlipStatuses, and List also accepts the status as one of those names.
/// </summary>
public class PaySlipRec
{
    public long Id, BusinessId; public long ClientId; public ClientRec ClientSnapshot = new();
    public long? EmployeeId, UnitId; public DateTime OrderDate, ExpectedFinishDate, CreatedAt;
    public List<PaySlipProductBody> Products = new(); public decimal Deposit, Total;
    public string Address = "", PhoneNumber2 = "", Description = ""; public int Status;
}

public sealed partial class Store
{
    public readonly List<PaySlipRec> PaySlips = new();
    public static readonly string[] PaySlipStatuses = ["InWarehouse", "InDelivery", "Returned", "Cancelled", "Finished"];
}

public record PaySlipProductBody(string? CodeOrBarcode, string? Name, decimal? Price);
public record NewClientBody(string? Name, string? Country, string? City, string? PhoneNumber, string? UniqueNumber);
public record NewPaySlipBody(List<PaySlipProductBody>? Products, DateTime? OrderDate, DateTime? ExpectedFinishDate,
    string? Address, string? PhoneNumber2, decimal? Deposit, string? Description, long? ClientId, NewClientBody? NewClient,
    long? EmployeeId, long? UnitId);
public record PaySlipStatusBody(int? Status);

public static class PaySlipRoutes
{
    /// <summary>Calendar day as sent ("yyyy-MM-ddT00:00:00", no zone), echoed back the same way.</summary>
    static DateTime Day(DateTime d) => DateTime.SpecifyKind(d.Date, DateTimeKind.Unspecified);

    static ClientRec ClientOf(Store s, PaySlipRec p) => s.Client(p.BusinessId, p.ClientId) ?? p.ClientSnapshot;

    static object ListItem(Store s, PaySlipRec p) => new
    {
        id = p.Id, clientName = ClientOf(s, p).Name, unitName = s.UnitName(p.BusinessId, p.UnitId),
        employeeName = s.EmployeeName(p.BusinessId, p.EmployeeId), employeeFullName = s.EmployeeName(p.BusinessId, p.EmployeeId),
        orderDate = p.OrderDate, expectedFinishDate = p.ExpectedFinishDate, total = p.Total, deposit = p.Deposit,
        remainingBalance = p.Total - p.Deposit, status = p.Status, createdAt = p.CreatedAt
    };

    static object Detail(Store s, PaySlipRec p)
    {
        var c = ClientOf(s, p);
        return new
        {
            id = p.Id,
            client = new
            {
                id = c.Id, name = c.Name, code = c.Code, country = c.Country, city = c.City, email = c.Email,
                phoneNumber = c.PhoneNumber, uniqueNumber = c.UniqueNumber, createdAt = c.CreatedAt
            },
            unitName = s.UnitName(p.BusinessId, p.UnitId), orderDate = p.OrderDate, expectedFinishDate = p.ExpectedFinishDate,
            products = p.Products.Select(x => new { codeOrBarcode = x.CodeOrBarcode ?? "", name = x.Name, price = x.Price }).ToList(),
            deposit = p.Deposit, address = p.Address, phoneNumber2 = p.PhoneNumber2, description = p.Description,
            status = p.Status, employeeName = s.EmployeeName(p.BusinessId, p.EmployeeId)
        };
    }

    /// <summary>Slips visible on a route: business-wide, a manager's unit, or (employee) their unit or their own slips.</summary>
    static IEnumerable<PaySlipRec> Scope(Store s, Caller me, string scope) => s.PaySlips.Where(p => p.BusinessId == me.BusinessId
        && (scope == "all" || p.UnitId == me.UnitId && me.UnitId is not null || scope == "employee" && p.EmployeeId == me.EmployeeId));

    static int? ParseStatus(string? v) =>
        v is null ? null
        : int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n
        : Array.FindIndex(Store.PaySlipStatuses, x => x.Equals(v, StringComparison.OrdinalIgnoreCase));

    static IResult List(HttpContext ctx, Caller me, Store s, string scope)
    {
        DateOnly? from = Q.Date(ctx, "from"), to = Q.Date(ctx, "to");
        var employeeId = Q.Long(ctx, "employeeId");
        var unitId = scope == "all" ? Q.Long(ctx, "unitId") : null;
        var status = ParseStatus(Q.Str(ctx, "status"));
        var q = Q.Str(ctx, "query");
        lock (s.Lock)
        {
            var items = Scope(s, me, scope).Where(p =>
                    Q.InRange(DateOnly.FromDateTime(p.OrderDate), from, to)
                    && (employeeId is null || p.EmployeeId == employeeId)
                    && (unitId is null || p.UnitId == unitId)
                    && (status is null || p.Status == status)
                    && (q is null || Q.Has(ClientOf(s, p).Name, q) || Q.Has(ClientOf(s, p).PhoneNumber, q) || Q.Has(p.PhoneNumber2, q)
                        || Q.Has(ClientOf(s, p).UniqueNumber, q) || Q.Has(p.Address, q) || Q.Has(p.Description, q)))
                .OrderByDescending(p => p.CreatedAt).ThenByDescending(p => p.Id);
            return Results.Ok(Http.Page(items, Q.PageNo(ctx)).Select(p => ListItem(s, p)).ToList());
        }
    }

    static IResult Create(NewPaySlipBody b, Caller me, Store s)
    {
        var products = b.Products ?? [];
        if (products.Count == 0) return Http.Err(400, "no-products");
        if (products.Any(p => string.IsNullOrWhiteSpace(p.Name) || p.Price is not >= 0)) return Http.Err(400, "invalid-products");
        if (b.OrderDate is not { } order || b.ExpectedFinishDate is not { } finish || Day(finish) < Day(order)) return Http.Err(400, "invalid-dates");
        if (string.IsNullOrWhiteSpace(b.Address) || string.IsNullOrWhiteSpace(b.PhoneNumber2)) return Http.Err(400, "missing-fields");
        var total = products.Sum(p => p.Price!.Value);
        if (b.Deposit is not { } deposit || deposit < 0 || deposit > total) return Http.Err(400, "invalid-deposit");
        lock (s.Lock)
        {
            ClientRec client;
            if (b.ClientId is { } cid)
            {
                if (s.Client(me.BusinessId, cid) is not { } c) return Http.Err(400, "client-not-found");
                client = c;
            }
            else if (b.NewClient is { } nc)
            {
                string T(string? x) => x?.Trim() ?? "";
                if (new[] { nc.Name, nc.Country, nc.City, nc.PhoneNumber, nc.UniqueNumber }.Any(string.IsNullOrWhiteSpace))
                    return Http.Err(400, "missing-fields");
                client = new ClientRec
                {
                    Id = s.NextId(), BusinessId = me.BusinessId, Name = T(nc.Name), Country = T(nc.Country), City = T(nc.City),
                    PhoneNumber = T(nc.PhoneNumber), UniqueNumber = T(nc.UniqueNumber), CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
                };
                s.Clients.Add(client);
            }
            else return Http.Err(400, "client-required");

            var slip = new PaySlipRec
            {
                Id = s.NextId(), BusinessId = me.BusinessId, ClientId = client.Id,
                ClientSnapshot = new ClientRec
                {
                    Id = client.Id, BusinessId = client.BusinessId, Name = client.Name, Code = client.Code, Country = client.Country,
                    City = client.City, Email = client.Email, PhoneNumber = client.PhoneNumber, UniqueNumber = client.UniqueNumber,
                    CreatedAt = client.CreatedAt
                },
                EmployeeId = me.IsEmployee ? me.EmployeeId : s.Employee(me.BusinessId, b.EmployeeId)?.Id,
                UnitId = me.IsEmployee && me.UnitId is not null ? me.UnitId : s.Unit(me.BusinessId, b.UnitId)?.Id,
                OrderDate = Day(order), ExpectedFinishDate = Day(finish), CreatedAt = DateTime.UtcNow,
                Products = products.Select(p => p with { CodeOrBarcode = p.CodeOrBarcode?.Trim(), Name = p.Name!.Trim() }).ToList(),
                Deposit = deposit, Total = total, Address = b.Address.Trim(), PhoneNumber2 = b.PhoneNumber2.Trim(),
                Description = b.Description?.Trim() ?? "", Status = 0
            };
            s.PaySlips.Add(slip);
            return Results.Json(new { id = slip.Id }, statusCode: 201);
        }
    }

    static IResult Get(long id, Caller me, Store s, string scope)
    {
        lock (s.Lock)
            return Scope(s, me, scope).FirstOrDefault(p => p.Id == id) is { } p ? Results.Ok(Detail(s, p)) : Http.Err(404, "payslip-not-found");
    }

    static IResult SetStatus(long id, PaySlipStatusBody b, Caller me, Store s, string scope)
    {
        if (b.Status is not (>= 0 and <= 4)) return Http.Err(400, "invalid-status");
        lock (s.Lock)
        {
            if (Scope(s, me, scope).FirstOrDefault(p => p.Id == id) is not { } p) return Http.Err(404, "payslip-not-found");
            p.Status = b.Status.Value;
            return Results.Ok(ListItem(s, p));
        }
    }

    static IResult Delete(long id, Caller me, Store s, string scope)
    {
        lock (s.Lock)
        {
            if (Scope(s, me, scope).FirstOrDefault(p => p.Id == id) is not { } p) return Http.Err(404, "payslip-not-found");
            s.PaySlips.Remove(p);
            return Results.NoContent();
        }
    }

    public static void MapPaySlips(this WebApplication app)
    {
        app.MapGet("api/payslips", (HttpContext ctx, Caller me, Store s) => List(ctx, me, s, "all")).Allow(c => c.BusinessWide);
        app.MapGet("api/payslips/manager", (HttpContext ctx, Caller me, Store s) => List(ctx, me, s, "unit")).Allow(c => c.IsManager);

        app.MapGet("api/payslips/{id:long}", (long id, Caller me, Store s) => Get(id, me, s, "all")).Allow(c => c.BusinessWide);
        app.MapGet("api/payslips/manager/{id:long}", (long id, Caller me, Store s) => Get(id, me, s, "unit")).Allow(c => c.IsManager);
        app.MapGet("api/payslips/employee/{id:long}", (long id, Caller me, Store s) => Get(id, me, s, "employee")).Allow(c => c.IsEmployee);

        app.MapPost("api/payslips", (NewPaySlipBody b, Caller me, Store s) => Create(b, me, s)).Allow(c => c.BusinessWide);
        app.MapPost("api/payslips/employee", (NewPaySlipBody b, Caller me, Store s) => Create(b, me, s)).Allow(c => c.IsEmployee);

        app.MapPatch("api/payslips/{id:long}/status", (long id, PaySlipStatusBody b, Caller me, Store s) => SetStatus(id, b, me, s, "all")).Allow(c => c.BusinessWide);
        app.MapPatch("api/payslips/manager/{id:long}/status", (long id, PaySlipStatusBody b, Caller me, Store s) => SetStatus(id, b, me, s, "unit")).Allow(c => c.IsManager);

        app.MapDelete("api/payslips/{id:long}", (long id, Caller me, Store s) => Delete(id, me, s, "all")).Allow(c => c.BusinessWide);
        app.MapDelete("api/payslips/manager/{id:long}", (long id, Caller me, Store s) => Delete(id, me, s, "unit")).Allow(c => c.IsManager);
    }
}
