// Stand-in for the SyreLia REST API, written from the client's calls (contract §10).
// Management: owner / FinanceClerk. Verify: codes of the caller's unit (any unit for callers without one).
namespace SyreLiaApi;

public record ResetCodeBody(long? Id, long? UnitId, long? NewUnitId, string? Code);

public static class ResetCodeRoutes
{
    static object Dto(Store s, ResetCodeRec r) => new
    {
        id = r.Id, code = r.Code, ownerId = r.BusinessId, unitId = r.UnitId, unitName = s.UnitName(r.BusinessId, r.UnitId),
        createdAt = r.CreatedAt, updatedAt = r.UpdatedAt,
    };

    static bool Taken(Store s, ResetCodeRec? self, long biz, long unitId, string code) =>
        s.ResetCodes.Any(r => r != self && r.BusinessId == biz && r.UnitId == unitId && r.Code == code);

    public static void MapResetCodes(this WebApplication app)
    {
        app.MapGet("api/reset-codes", (int? page, long? unitId, Caller me, Store s) =>
        {
            lock (s.Lock)
                return Results.Ok(Http.Page(s.ResetCodes.Where(r => r.BusinessId == me.BusinessId && (unitId is null || r.UnitId == unitId)), page)
                    .Select(r => Dto(s, r)).ToList());
        }).Allow(c => c.BusinessWide);

        app.MapPost("api/reset-codes", (ResetCodeBody b, Caller me, Store s) =>
        {
            var code = b.Code?.Trim() ?? "";
            if (code == "") return Http.Err(400, "missing-code");
            lock (s.Lock)
            {
                if (s.Unit(me.BusinessId, b.UnitId) is null) return Http.Err(400, "unit-not-found");
                if (Taken(s, null, me.BusinessId, b.UnitId!.Value, code)) return Http.Err(409, "code-exists");
                var now = DateTime.UtcNow;
                var r = new ResetCodeRec { Id = s.NextId(), BusinessId = me.BusinessId, UnitId = b.UnitId.Value, Code = code, CreatedAt = now, UpdatedAt = now };
                s.ResetCodes.Add(r);
                return Results.Ok(Dto(s, r));
            }
        }).Allow(c => c.BusinessWide);

        app.MapPatch("api/reset-codes", (ResetCodeBody b, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var r = s.ResetCodes.FirstOrDefault(x => x.BusinessId == me.BusinessId && x.Id == b.Id);
                if (r is null) return Http.Err(404, "code-not-found");
                var unitId = b.NewUnitId ?? r.UnitId;
                if (s.Unit(me.BusinessId, unitId) is null) return Http.Err(400, "unit-not-found");
                var code = string.IsNullOrWhiteSpace(b.Code) ? r.Code : b.Code.Trim();
                if (Taken(s, r, me.BusinessId, unitId, code)) return Http.Err(409, "code-exists");
                r.UnitId = unitId; r.Code = code; r.UpdatedAt = DateTime.UtcNow;
                return Results.Ok(Dto(s, r));
            }
        }).Allow(c => c.BusinessWide);

        app.MapGet("api/reset-codes/verify/{code}", (string code, Caller me, Store s) =>
        {
            lock (s.Lock)
                return s.ResetCodes.Any(r => r.BusinessId == me.BusinessId && (me.UnitId is null || r.UnitId == me.UnitId) && r.Code == code.Trim())
                    ? Results.NoContent() : Http.Err(400, "invalid-code");
        });
    }
}
