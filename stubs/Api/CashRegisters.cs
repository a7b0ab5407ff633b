// Stand-in for the SyreLia REST API, written from the client's calls (contract §9).
// One cash register per unit (made when the unit is made): current day, open day, deposit,
// withdraw (not past the balance), cash sales recorded from bills, close day to zero, and the
// movement history with totals over the whole filtered set.
using System.Globalization;

namespace SyreLiaApi;

public class CashRegisterRec
{
    public long Id, BusinessId, UnitId; public string Code = "", Name = "";
    public bool IsDayOpen; public DateTime? OpenedAt;
    public decimal OpeningAmount, Deposits, Withdrawals, CashSales, Balance;
}

/// <summary>Type is the CashMovementType name: Opening, Deposit, Withdrawal, Sale, Closing.</summary>
public class CashMoveRec
{
    public long Id, BusinessId, RegisterId, UnitId; public string Type = ""; public decimal Amount;
    public string? Note; public long? EmployeeId; public DateTime CreatedAt; public DateOnly BusinessDate;
}

public sealed partial class Store
{
    public readonly List<CashRegisterRec> Registers = new();
    public readonly List<CashMoveRec> CashMoves = new();
    public static readonly string[] CashMoveTypes = ["Opening", "Deposit", "Withdrawal", "Sale", "Closing"];

    partial void OnUnitCreated(UnitRec unit) => RegisterFor(unit);

    /// <summary>The unit's register, created on first use (code A1, A2, ... per business; name = unit name).</summary>
    public CashRegisterRec RegisterFor(UnitRec unit)
    {
        var r = Registers.FirstOrDefault(x => x.UnitId == unit.Id);
        if (r is not null) { r.Name = unit.Name; return r; }
        r = new CashRegisterRec
        {
            Id = NextId(), BusinessId = unit.BusinessId, UnitId = unit.Id, Name = unit.Name,
            Code = "A" + (Registers.Count(x => x.BusinessId == unit.BusinessId) + 1)
        };
        Registers.Add(r);
        return r;
    }

    public CashMoveRec AddCashMove(CashRegisterRec r, string type, decimal amount, string? note, long? employeeId)
    {
        var m = new CashMoveRec
        {
            Id = NextId(), BusinessId = r.BusinessId, RegisterId = r.Id, UnitId = r.UnitId, Type = type, Amount = amount,
            Note = note, EmployeeId = employeeId, CreatedAt = DateTime.UtcNow,
            BusinessDate = Q.LocalDay(r.OpenedAt ?? DateTime.UtcNow)
        };
        CashMoves.Add(m);
        return m;
    }

    /// <summary>Records the cash part of a bill on the unit's register while its day is open; returns the movement id.</summary>
    public long? RecordCashSale(long businessId, long? unitId, decimal amount, long? employeeId, long billId)
    {
        if (amount <= 0 || Unit(businessId, unitId) is not { } unit) return null;
        var r = RegisterFor(unit);
        if (!r.IsDayOpen) return null;
        r.CashSales += amount; r.Balance += amount;
        return AddCashMove(r, "Sale", amount, $"Fatura #{billId}", employeeId).Id;
    }

    /// <summary>Undoes a bill's cash sale when it belongs to the day still open; a closed day is left as counted.</summary>
    public void ReverseCashSale(long? moveId)
    {
        var m = CashMoves.FirstOrDefault(x => x.Id == moveId);
        var r = m is null ? null : Registers.FirstOrDefault(x => x.Id == m.RegisterId);
        if (m is null || r is null || !r.IsDayOpen || r.OpenedAt > m.CreatedAt) return;
        r.CashSales -= m.Amount; r.Balance -= m.Amount;
        CashMoves.Remove(m);
    }
}

public record CashPostBody(decimal? Amount, long? EmployeeId, string? Note);
public record CloseDayBody(long? UnitId, long? EmployeeId);

public static class CashRegisterRoutes
{
    const int MaxNote = 500;

    static object Summary(Store s, CashRegisterRec r) => new
    {
        registerId = r.Id, code = r.Code, name = s.UnitName(r.BusinessId, r.UnitId) ?? r.Name, isDayOpen = r.IsDayOpen, openedAt = r.OpenedAt,
        openingAmount = r.OpeningAmount, deposits = r.Deposits, withdrawals = r.Withdrawals,
        cashSales = r.CashSales, balance = r.Balance
    };

    /// <summary>Employees act on their own unit only; owner and clerk on any unit of the business.</summary>
    static bool MayUse(Caller me, long unitId) => me.BusinessWide || me.UnitId == unitId;

    /// <summary>Employee from the token; for the owner, the employee identified in POS (body), if it exists.</summary>
    static long? Actor(Store s, Caller me, long? bodyEmployeeId) =>
        me.IsEmployee ? me.EmployeeId : s.Employee(me.BusinessId, bodyEmployeeId)?.Id;

    public static void MapCashRegisters(this WebApplication app)
    {
        // R1
        app.MapGet("api/cash-registers/current", (HttpContext ctx, Caller me, Store s) =>
        {
            var unitId = Q.Long(ctx, "unitId") ?? me.UnitId;
            lock (s.Lock)
            {
                if (s.Unit(me.BusinessId, unitId) is not { } unit) return Http.Err(404, "register-not-found");
                if (!MayUse(me, unit.Id)) return Http.Forbidden();
                return Results.Ok(Summary(s, s.RegisterFor(unit)));
            }
        });

        // R2-R4
        IResult Post(long id, CashPostBody b, Caller me, Store s, string action)
        {
            if (b.Amount is not { } amount || amount <= 0 || !Col.MaxDecimals(amount, 2)) return Http.Err(400, "invalid-amount");
            var note = string.IsNullOrWhiteSpace(b.Note) ? null : b.Note.Trim();
            if (note?.Length > MaxNote) return Http.Err(400, "note-too-long");
            lock (s.Lock)
            {
                var r = s.Registers.FirstOrDefault(x => x.Id == id && x.BusinessId == me.BusinessId);
                if (r is null) return Http.Err(404, "register-not-found");
                if (!MayUse(me, r.UnitId)) return Http.Forbidden();
                var actor = Actor(s, me, b.EmployeeId);
                switch (action)
                {
                    case "open-day":
                        if (r.IsDayOpen) return Http.Err(400, "day-already-open");
                        r.IsDayOpen = true; r.OpenedAt = DateTime.UtcNow; r.OpeningAmount = amount;
                        r.Deposits = r.Withdrawals = r.CashSales = 0; r.Balance = amount;
                        s.AddCashMove(r, "Opening", amount, note, actor);
                        break;
                    case "deposit":
                        if (!r.IsDayOpen) return Http.Err(400, "day-not-open");
                        r.Deposits += amount; r.Balance += amount;
                        s.AddCashMove(r, "Deposit", amount, note, actor);
                        break;
                    default:
                        if (!r.IsDayOpen) return Http.Err(400, "day-not-open");
                        if (amount > r.Balance) return Http.Err(400, "insufficient-funds");
                        r.Withdrawals += amount; r.Balance -= amount;
                        s.AddCashMove(r, "Withdrawal", amount, note, actor);
                        break;
                }
                return Results.Ok(Summary(s, r));
            }
        }
        app.MapPost("api/cash-registers/{id:long}/open-day", (long id, CashPostBody b, Caller me, Store s) => Post(id, b, me, s, "open-day"));
        app.MapPost("api/cash-registers/{id:long}/deposit", (long id, CashPostBody b, Caller me, Store s) => Post(id, b, me, s, "deposit"));
        app.MapPost("api/cash-registers/{id:long}/withdraw", (long id, CashPostBody b, Caller me, Store s) => Post(id, b, me, s, "withdraw"));

        // R5: the balance is handed over (Closing movement) and the register goes to zero.
        app.MapPost("api/cash-registers/close-day", (CloseDayBody b, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var unitId = me.IsEmployee && !me.BusinessWide ? me.UnitId : b.UnitId;
                if (s.Unit(me.BusinessId, unitId) is not { } unit) return Http.Err(404, "register-not-found");
                var r = s.RegisterFor(unit);
                if (!r.IsDayOpen) return Http.Err(400, "day-not-open");
                var closed = r.Balance;
                s.AddCashMove(r, "Closing", closed, null, Actor(s, me, b.EmployeeId));
                r.IsDayOpen = false; r.OpenedAt = null; r.OpeningAmount = r.Deposits = r.Withdrawals = r.CashSales = r.Balance = 0;
                return Results.Ok(new { closedAmount = closed });
            }
        });

        // R6, R7: newest first, 50 a page; totals over the whole filtered set.
        IResult History(HttpContext ctx, Caller me, Store s, long? unitId)
        {
            DateOnly? from = Q.Date(ctx, "from"), to = Q.Date(ctx, "to");
            if (from > to) return Http.Err(400, "invalid-date-range");
            var employeeId = Q.Long(ctx, "employeeId");
            string? type = null;
            if (Q.Str(ctx, "type") is { } t)
                type = int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                    ? (n is >= 1 and <= 5 ? Store.CashMoveTypes[n - 1] : "?")
                    : Store.CashMoveTypes.FirstOrDefault(x => x.Equals(t, StringComparison.OrdinalIgnoreCase)) ?? "?";
            lock (s.Lock)
            {
                var rows = s.CashMoves.Where(m => m.BusinessId == me.BusinessId
                        && (unitId is null || m.UnitId == unitId)
                        && (type is null || m.Type == type)
                        && (employeeId is null || (m.EmployeeId ?? 0) == employeeId)
                        && Q.InRange(m.BusinessDate, from, to))
                    .OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id).ToList();
                var page = Http.Page(rows, Q.PageNo(ctx)).Select(m => new
                {
                    id = m.Id, cashRegisterId = m.RegisterId,
                    registerCode = s.Registers.FirstOrDefault(r => r.Id == m.RegisterId)?.Code ?? "",
                    unitId = m.UnitId, unitName = s.UnitName(me.BusinessId, m.UnitId) ?? "",
                    type = m.Type, amount = m.Amount, note = m.Note,
                    employeeId = m.EmployeeId ?? 0, employeeName = s.EmployeeName(me.BusinessId, m.EmployeeId),
                    createdAt = m.CreatedAt, businessDate = m.BusinessDate
                }).ToList();
                return Results.Ok(new
                {
                    rows = page, totalCount = rows.Count,
                    totalDeposits = rows.Where(m => m.Type == "Deposit").Sum(m => m.Amount),
                    totalWithdrawals = rows.Where(m => m.Type == "Withdrawal").Sum(m => m.Amount),
                    totalCashSales = rows.Where(m => m.Type == "Sale").Sum(m => m.Amount)
                });
            }
        }
        app.MapGet("api/cash-registers/history/owner", (HttpContext ctx, Caller me, Store s) => History(ctx, me, s, Q.Long(ctx, "unitId")))
            .Allow(c => c.BusinessWide);
        app.MapGet("api/cash-registers/history/manager", (HttpContext ctx, Caller me, Store s) =>
                me.UnitId is { } u ? History(ctx, me, s, u) : Http.Err(400, "manager-has-no-unit"))
            .Allow(c => c.IsManager);
    }
}
