// Stand-in for the SyreLia REST API, written from the client's calls (contract §4).
// Country/city rules: the client's own src/Constants/Countries.cs, compiled in (exact, case-sensitive).
using SyreLia.Constants;

namespace SyreLiaApi;

public record UnitBody(long? Id, string? Name, string? PrevName, string? Country, string? City);

public static class UnitRoutes
{
    public static object Dto(UnitRec u) => new
    {
        id = u.Id, name = u.Name, country = u.Country, city = u.City, createdAt = u.CreatedAt,
    };

    static IResult? Validate(UnitBody b)
    {
        if ((b.Name?.Trim() ?? "").Length < 2) return Http.Err(400, "invalid-name");
        if (!Countries.IsValidCountry(b.Country ?? "")) return Http.Err(400, "invalid-country");
        if (b.City is null || !Countries.KosovoCities.Contains(b.City)) return Http.Err(400, "invalid-city");
        return null;
    }

    public static void MapUnits(this WebApplication app)
    {
        // Both lists return every unit of the business (the employee route feeds the movement dialog).
        IResult List(int? page, Caller me, Store s)
        {
            lock (s.Lock) return Results.Ok(Http.Page(s.Units.Where(u => u.BusinessId == me.BusinessId), page).Select(Dto).ToList());
        }
        app.MapGet("api/units", List);
        app.MapGet("api/units/employee", List);

        app.MapPost("api/units", (UnitBody b, Caller me, Store s) =>
        {
            if (Validate(b) is { } err) return err;
            var now = DateTime.UtcNow;
            var u = new UnitRec { BusinessId = me.BusinessId, Name = b.Name!.Trim(), Country = b.Country!, City = b.City!, CreatedAt = now, UpdatedAt = now };
            lock (s.Lock) { u.Id = s.NextId(); s.AddUnit(u); }
            return Results.Ok(Dto(u));
        }).Allow(c => c.BusinessWide);

        app.MapPatch("api/units", (UnitBody b, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var u = s.Unit(me.BusinessId, b.Id);
                if (u is null) return Http.Err(404, "unit-not-found");
                if (Validate(b) is { } err) return err;
                u.Name = b.Name!.Trim(); u.Country = b.Country!; u.City = b.City!; u.UpdatedAt = DateTime.UtcNow;
                return Results.Ok(Dto(u));
            }
        }).Allow(c => c.BusinessWide);
    }
}
