// Stand-in for the SyreLia REST API, written from the client's calls (contract §6).
// Reads: any caller of the business. Writes: owner / FinanceClerk.
namespace SyreLiaApi;

public record ClientBody(string? Name, string? Code, string? Country, string? City, string? Email, string? PhoneNumber, string? UniqueNumber);

public static class ClientRoutes
{
    public static object Dto(ClientRec c) => new
    {
        id = c.Id, name = c.Name, code = c.Code, country = c.Country, city = c.City, email = c.Email,
        phoneNumber = c.PhoneNumber, uniqueNumber = c.UniqueNumber, createdAt = c.CreatedAt,
    };

    /// <summary>Fills a client from a body; name, country, city, phone and unique number are required.</summary>
    public static bool Apply(ClientRec c, ClientBody b)
    {
        string T(string? v) => v?.Trim() ?? "";
        if (new[] { b.Name, b.Country, b.City, b.PhoneNumber, b.UniqueNumber }.Any(string.IsNullOrWhiteSpace)) return false;
        c.Name = T(b.Name); c.Code = T(b.Code); c.Country = T(b.Country); c.City = T(b.City); c.Email = T(b.Email);
        c.PhoneNumber = T(b.PhoneNumber); c.UniqueNumber = T(b.UniqueNumber); c.UpdatedAt = DateTime.UtcNow;
        return true;
    }

    public static void MapClients(this WebApplication app)
    {
        IResult List(int? page, string? query, Caller me, Store s)
        {
            var q = query?.Trim() ?? "";
            bool Has(string v) => v.Contains(q, StringComparison.OrdinalIgnoreCase);
            lock (s.Lock)
                return Results.Ok(Http.Page(s.Clients.Where(c => c.BusinessId == me.BusinessId
                    && (q == "" || Has(c.Name) || Has(c.PhoneNumber) || Has(c.UniqueNumber))), page).Select(Dto).ToList());
        }
        app.MapGet("api/clients", (int? page, Caller me, Store s) => List(page, null, me, s));
        app.MapGet("api/clients/employee", (int? page, Caller me, Store s) => List(page, null, me, s));
        app.MapGet("api/clients/search", List);
        app.MapGet("api/clients/employee/search", List);

        app.MapPost("api/clients", (ClientBody b, Caller me, Store s) =>
        {
            var now = DateTime.UtcNow;
            var c = new ClientRec { BusinessId = me.BusinessId, CreatedAt = now };
            if (!Apply(c, b)) return Http.Err(400, "invalid-values");
            lock (s.Lock) { c.Id = s.NextId(); s.Clients.Add(c); }
            return Results.Ok(Dto(c));
        }).Allow(c => c.BusinessWide);

        app.MapPatch("api/clients/{id:long}", (long id, ClientBody b, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var c = s.Client(me.BusinessId, id);
                if (c is null) return Http.Err(404, "client-not-found");
                return Apply(c, b) ? Results.Ok(Dto(c)) : Http.Err(400, "invalid-values");
            }
        }).Allow(c => c.BusinessWide);

        // Body: {"args":[ids]} (ArgsPayload<T>), {"ids":[..]} or a bare array. All ids must exist.
        app.MapDelete("api/clients", async (HttpContext ctx, Caller me, Store s) =>
        {
            var ids = Http.ReadIds(await ctx.ReadJson());
            if (ids.Count == 0) return Http.Err(400, "invalid-body");
            lock (s.Lock)
            {
                if (ids.Any(id => s.Client(me.BusinessId, id) is null)) return Http.Err(404, "client-not-found");
                s.Clients.RemoveAll(c => c.BusinessId == me.BusinessId && ids.Contains(c.Id));
                return Results.NoContent();
            }
        }).Allow(c => c.BusinessWide);
    }
}
