// Stand-in for the SyreLia REST API, written from the client's calls (contract §3).
// Plain routes: owner / FinanceClerk, business-wide. /manager routes: Regular employees of the manager's unit.
namespace SyreLiaApi;

public record EmployeeBody(string? Username, string? Password, long? UnitId, int? Type);
public record EmployeeLoginBody(string? Username, string? Password);
public record UsernamesBody(List<string>? Usernames);

public static class EmployeeRoutes
{
    public static object Dto(Store s, EmployeeRec e) => new
    {
        id = e.Id, username = e.Username, type = e.Type, unitId = e.UnitId, createdAt = e.CreatedAt, updatedAt = e.UpdatedAt,
        unitName = s.UnitName(e.BusinessId, e.UnitId),
    };

    static EmployeeRec? Find(Store s, long biz, string username) =>
        s.Employees.FirstOrDefault(e => e.BusinessId == biz && e.Username.Equals(username.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Validates and applies a create/edit. existing null = create. Returns an error or null.</summary>
    static IResult? Save(Store s, long biz, EmployeeRec? existing, string? username, string? password, int type, long? unitId)
    {
        var user = username?.Trim() ?? "";
        if (user.Length < 4) return Http.Err(400, "invalid-username");
        if ((existing is null || password is not null) && (password ?? "").Length < 8) return Http.Err(400, "weak-password");
        if (type is < 0 or > 2) return Http.Err(400, "invalid-type");
        if (type == 2) unitId = null; // FinanceClerk has no unit
        else if (s.Unit(biz, unitId) is null) return Http.Err(400, "unit-not-found");
        var clash = Find(s, biz, user);
        if (clash is not null && clash != existing) return Http.Err(409, "employee-exists");

        var now = DateTime.UtcNow;
        var e = existing ?? new EmployeeRec { Id = s.NextId(), BusinessId = biz, CreatedAt = now };
        e.Username = user; e.Type = type; e.UnitId = unitId; e.UpdatedAt = now;
        if (password is not null) e.PasswordHash = Pw.Hash(password);
        if (existing is null) s.Employees.Add(e);
        return null;
    }

    static IResult Delete(Store s, long biz, List<string>? usernames, Func<EmployeeRec, bool> inScope)
    {
        if (usernames is not { Count: > 0 }) return Http.Err(400, "invalid-body");
        var targets = usernames.Select(u => Find(s, biz, u)).ToList();
        if (targets.Any(t => t is null || !inScope(t))) return Http.Err(404, "employee-not-found");
        foreach (var t in targets) s.Employees.Remove(t!);
        var ids = targets.Select(t => (long?)t!.Id).ToHashSet();
        foreach (var k in s.Tokens.Where(kv => ids.Contains(kv.Value.EmployeeId)).Select(kv => kv.Key).ToList()) s.Tokens.Remove(k);
        return Results.NoContent();
    }

    static bool ManagerScope(Caller me, EmployeeRec e) => e.UnitId == me.UnitId && e.Type == 0;

    public static void MapEmployees(this WebApplication app)
    {
        app.MapGet("api/employees", (int? page, Caller me, Store s) =>
        {
            lock (s.Lock)
                return Results.Ok(Http.Page(s.Employees.Where(e => e.BusinessId == me.BusinessId), page).Select(e => Dto(s, e)).ToList());
        }).Allow(c => c.BusinessWide);

        app.MapGet("api/employees/manager", (int? page, Caller me, Store s) =>
        {
            if (me.UnitId is null) return Http.Err(400, "manager-has-no-unit");
            lock (s.Lock)
                return Results.Ok(Http.Page(s.Employees.Where(e => e.BusinessId == me.BusinessId && e.UnitId == me.UnitId), page)
                    .Select(e => Dto(s, e)).ToList());
        }).Allow(c => c.IsManager);

        app.MapPost("api/employees", (EmployeeBody b, Caller me, Store s) =>
        {
            lock (s.Lock) return Save(s, me.BusinessId, null, b.Username, b.Password ?? "", b.Type ?? -1, b.UnitId) ?? Results.Created();
        }).Allow(c => c.BusinessWide);

        app.MapPost("api/employees/manager", (EmployeeBody b, Caller me, Store s) =>
        {
            if (me.UnitId is null) return Http.Err(400, "manager-has-no-unit");
            lock (s.Lock) return Save(s, me.BusinessId, null, b.Username, b.Password ?? "", 0, me.UnitId) ?? Results.Created();
        }).Allow(c => c.IsManager);

        app.MapPut("api/employees/{oldUsername}", (string oldUsername, EmployeeBody b, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var e = Find(s, me.BusinessId, oldUsername);
                if (e is null) return Http.Err(404, "employee-not-found");
                return Save(s, me.BusinessId, e, b.Username, b.Password, b.Type ?? e.Type, b.UnitId) ?? Results.NoContent();
            }
        }).Allow(c => c.BusinessWide);

        app.MapPut("api/employees/manager/{oldUsername}", (string oldUsername, EmployeeBody b, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var e = Find(s, me.BusinessId, oldUsername);
                if (e is null || !ManagerScope(me, e)) return Http.Err(404, "employee-not-found");
                return Save(s, me.BusinessId, e, b.Username, b.Password, 0, e.UnitId) ?? Results.NoContent();
            }
        }).Allow(c => c.IsManager);

        // DELETE bodies are not inferred by minimal APIs, hence [FromBody].
        app.MapDelete("api/employees", ([Microsoft.AspNetCore.Mvc.FromBody] UsernamesBody b, Caller me, Store s) =>
        {
            lock (s.Lock) return Delete(s, me.BusinessId, b.Usernames, _ => true);
        }).Allow(c => c.BusinessWide);

        app.MapDelete("api/employees/manager", ([Microsoft.AspNetCore.Mvc.FromBody] UsernamesBody b, Caller me, Store s) =>
        {
            lock (s.Lock) return Delete(s, me.BusinessId, b.Usernames, e => ManagerScope(me, e));
        }).Allow(c => c.IsManager);

        // POS "identify employee": checks an employee's password within the caller's business.
        app.MapPost("api/employees/login", (EmployeeLoginBody b, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var e = Find(s, me.BusinessId, b.Username ?? "");
                if (e is null) return Http.Err(404, "user-not-found");
                if (!Pw.Verify(b.Password, e.PasswordHash)) return Http.Err(400, "invalid-password");
                return Results.Ok(Dto(s, e));
            }
        });
    }
}
