// Stand-in for the SyreLia REST API, written from the client's calls (contract §1).
// Sign-in / sign-up / employee sign-in, refresh via the RefreshToken header (not rotated),
// session, logout, verifyPassword (bare JSON string body).
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace SyreLiaApi;

public record SignInBody(string? Email, string? Password);
public record SignUpBody(string? FirstName, string? LastName, string? BusinessName, string? Email, string? Password, string? InvitationCode);
public record EmployeeSignInBody(string? BusinessName, string? Username, string? Password);

public static class AuthRoutes
{
    static object Tokens(Store s, long businessId, long? employeeId) => new
    {
        accessToken = s.IssueToken(businessId, employeeId, refresh: false),
        refreshToken = s.IssueToken(businessId, employeeId, refresh: true),
    };

    static bool ValidEmail(string? e) => !string.IsNullOrWhiteSpace(e) && new EmailAddressAttribute().IsValid(e);

    public static void MapAuth(this WebApplication app)
    {
        var invitationCodes = app.Configuration.GetSection("InvitationCodes").Get<string[]>() ?? [];

        app.MapPost("api/auth/signin", (SignInBody b, Store s) =>
        {
            var email = b.Email?.Trim();
            if (!ValidEmail(email)) return Http.Err(400, "invalid-email");
            lock (s.Lock)
            {
                var biz = s.Businesses.FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                if (biz is null) return Http.Err(404, "user-not-found");
                if (!Pw.Verify(b.Password, biz.PasswordHash)) return Http.Err(400, "incorrect-password");
                return Results.Ok(Tokens(s, biz.Id, null));
            }
        });

        app.MapPost("api/auth/signup", (SignUpBody b, Store s) =>
        {
            string first = b.FirstName?.Trim() ?? "", last = b.LastName?.Trim() ?? "",
                name = b.BusinessName?.Trim() ?? "", email = b.Email?.Trim() ?? "", code = b.InvitationCode?.Trim() ?? "";
            if (!ValidEmail(email)) return Http.Err(400, "invalid-email");
            if ((b.Password ?? "").Length < 6) return Http.Err(400, "weak-passowrd"); // client's spelling
            if (!invitationCodes.Contains(code)) return Http.Err(400, "invalid-code");
            if (first == "" || last == "" || name == "") return Http.Err(400, "missing-fields");
            lock (s.Lock)
            {
                if (s.Businesses.Any(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                    return Http.Err(409, "email-in-use");
                if (s.Businesses.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    return Http.Err(409, "business-exists");
                var biz = new BusinessRec
                {
                    Id = s.NextId(), Name = name, Email = email, FirstName = first, LastName = last,
                    PasswordHash = Pw.Hash(b.Password!), CreatedAt = DateTime.UtcNow
                };
                s.Businesses.Add(biz);
                return Results.Ok(Tokens(s, biz.Id, null));
            }
        });

        app.MapPost("api/auth/employee/signin", (EmployeeSignInBody b, Store s) =>
        {
            string name = b.BusinessName?.Trim() ?? "", user = b.Username?.Trim() ?? "";
            lock (s.Lock)
            {
                var biz = s.Businesses.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (biz is null) return Http.Err(404, "business-not-found");
                var e = s.Employees.FirstOrDefault(x => x.BusinessId == biz.Id && x.Username.Equals(user, StringComparison.OrdinalIgnoreCase));
                if (e is null) return Http.Err(404, "employee-not-found");
                if (!Pw.Verify(b.Password, e.PasswordHash)) return Http.Err(400, "invalid-password");
                return Results.Ok(Tokens(s, biz.Id, e.Id));
            }
        });

        // Refresh: the same refresh token is returned (no rotation), with a new access token.
        IResult Refresh(HttpContext ctx, Store s, bool employee)
        {
            var rt = ctx.Request.Headers["RefreshToken"].ToString();
            lock (s.Lock)
            {
                var c = s.Resolve(rt, refresh: true);
                if (c is null || c.IsEmployee != employee) return Http.Err(401, "invalid-refresh-token");
                return Results.Ok(new { accessToken = s.IssueToken(c.BusinessId, c.EmployeeId, false), refreshToken = rt });
            }
        }
        app.MapPatch("api/auth/refresh", (HttpContext ctx, Store s) => Refresh(ctx, s, false));
        app.MapPatch("api/auth/employee/refresh", (HttpContext ctx, Store s) => Refresh(ctx, s, true));

        app.MapGet("api/auth/session", (Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var biz = s.Business(me.BusinessId)!;
                return Results.Ok(new
                {
                    id = biz.Id, email = biz.Email, firstName = biz.FirstName, lastName = biz.LastName,
                    businessName = biz.Name, accountType = 2, company = new { name = biz.Name }
                });
            }
        }).Allow(c => c.IsOwner);

        app.MapGet("api/auth/employee/session", (Caller me, Store s) =>
        {
            lock (s.Lock)
                return Results.Ok(new
                {
                    username = me.Username, id = me.EmployeeId, type = me.EmployeeType, unitId = me.UnitId,
                    businessName = s.Business(me.BusinessId)!.Name
                });
        }).Allow(c => c.IsEmployee);

        // Logout revokes the given refresh token (if it is the caller's) and the access token used.
        IResult Logout(HttpContext ctx, Caller me, Store s)
        {
            var rt = ctx.Request.Headers["RefreshToken"].ToString();
            lock (s.Lock)
            {
                if (s.Tokens.TryGetValue(rt, out var t) && t.IsRefresh && t.BusinessId == me.BusinessId && t.EmployeeId == me.EmployeeId)
                    s.Tokens.Remove(rt);
                s.Tokens.Remove(ctx.BearerToken() ?? "");
            }
            return Results.NoContent();
        }
        app.MapDelete("api/auth/logout", Logout).Allow(c => c.IsOwner);
        app.MapDelete("api/auth/employee/logout", Logout).Allow(c => c.IsEmployee);

        // Body is a bare JSON string; checks the current principal's password. Wrong → 400 incorrect-password.
        app.MapPost("api/auth/verifyPassword", async (HttpContext ctx, Caller me, Store s) =>
        {
            var body = await ctx.ReadJson();
            var password = body is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
            if (password is null) return Http.Err(400, "invalid-body");
            lock (s.Lock)
            {
                var hash = me.IsOwner ? s.Business(me.BusinessId)!.PasswordHash : s.Employee(me.BusinessId, me.EmployeeId)!.PasswordHash;
                return Pw.Verify(password, hash) ? Results.NoContent() : Http.Err(400, "incorrect-password");
            }
        });
    }
}
