// Stand-in for the SyreLia REST API, written from the client's calls (contract §14).
// Statistics computed from the bills held, shaped as the client's DTOs in src/Models (Revenue.cs,
// UnitSalesResponse.cs, PaymentTypeResponse.cs, HeatmapDto.cs). Owner/clerk, business-wide.
// Query (every route, all optional): from, to (yyyy-MM-dd, local, inclusive; default the last 30
// days), unitId (not on /units); /top-products also takes limit (default 10).
namespace SyreLiaApi;

public static class AnalyticsRoutes
{
    static (DateOnly From, DateOnly To) Range(HttpContext ctx)
    {
        var to = Q.Date(ctx, "to") ?? DateOnly.FromDateTime(DateTime.Now);
        var from = Q.Date(ctx, "from") ?? to.AddDays(-29);
        return from <= to ? (from, to) : (to, from);
    }

    static List<BillRec> Bills(HttpContext ctx, Caller me, Store s, bool byUnit = true)
    {
        var (from, to) = Range(ctx);
        var unitId = byUnit ? Q.Long(ctx, "unitId") : null;
        return s.Bills.Where(b => b.BusinessId == me.BusinessId && Q.InRange(Q.LocalDay(b.CreatedAt), from, to)
            && (unitId is null || b.UnitId == unitId)).ToList();
    }

    public static void MapAnalytics(this WebApplication app)
    {
        // RevenueResponseDto: one point per local day of the range, cash part and card part of the bills.
        app.MapGet("api/analytics/revenue", (HttpContext ctx, Caller me, Store s) =>
        {
            var (from, to) = Range(ctx);
            lock (s.Lock)
            {
                var byDay = Bills(ctx, me, s).GroupBy(b => Q.LocalDay(b.CreatedAt)).ToDictionary(g => g.Key, g => g.ToList());
                var points = new List<object>();
                for (var d = from; d <= to; d = d.AddDays(1))
                {
                    var list = byDay.GetValueOrDefault(d) ?? [];
                    points.Add(new
                    {
                        bucket = d.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified),
                        cashAmount = list.Sum(b => b.CashAmount ?? 0), cardAmount = list.Sum(b => b.CardAmount ?? 0)
                    });
                }
                return Results.Ok(new { bucket = "day", points });
            }
        }).Allow(c => c.BusinessWide);

        // UnitRankingDto: net sales per unit (every unit of the business), best and worst.
        app.MapGet("api/analytics/units", (HttpContext ctx, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var bills = Bills(ctx, me, s, byUnit: false);
                var units = s.Units.Where(u => u.BusinessId == me.BusinessId)
                    .Select(u => new { unitId = u.Id, name = u.Name, total = bills.Where(b => b.UnitId == u.Id).Sum(b => b.Total) })
                    .OrderByDescending(u => u.total).ThenBy(u => u.name).ToList();
                return Results.Ok(new { best = units.FirstOrDefault(), worst = units.LastOrDefault(), units });
            }
        }).Allow(c => c.BusinessWide);

        // TopProductsResponse: products by quantity sold, highest first.
        app.MapGet("api/analytics/top-products", (HttpContext ctx, Caller me, Store s) =>
        {
            var limit = Math.Clamp((int)(Q.Long(ctx, "limit") ?? 10), 1, 50);
            lock (s.Lock)
            {
                var products = Bills(ctx, me, s).SelectMany(b => b.Lines).GroupBy(l => l.ProductId)
                    .Select(g => new { name = s.Product(me.BusinessId, g.Key)?.Name ?? g.Last().Name, total = g.Sum(l => l.Quantity) })
                    .OrderByDescending(p => p.total).ThenBy(p => p.name).Take(limit).ToList();
                return Results.Ok(new { products });
            }
        }).Allow(c => c.BusinessWide);

        // PaymentTypeResponse: number of bills per payment type (0 cash, 1 card, 2 combined).
        app.MapGet("api/analytics/payment-types", (HttpContext ctx, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var bills = Bills(ctx, me, s);
                return Results.Ok(new
                {
                    paymentTypes = Enumerable.Range(0, 3).Select(t => new { paymentType = t, total = bills.Count(b => b.PaymentType == t) }).ToList()
                });
            }
        }).Allow(c => c.BusinessWide);

        // HeatmapDto: values[day][hour - startHour] = net sales, day 0 = Monday … 6 = Sunday, local
        // hours startHour..endHour inclusive (the hours that have sales; 8..20 when there are none).
        app.MapGet("api/analytics/heatmap", (HttpContext ctx, Caller me, Store s) =>
        {
            lock (s.Lock)
            {
                var bills = Bills(ctx, me, s).Select(b => (b.Total, At: DateTime.SpecifyKind(b.CreatedAt, DateTimeKind.Utc).ToLocalTime())).ToList();
                int start = bills.Count > 0 ? bills.Min(b => b.At.Hour) : 8, end = bills.Count > 0 ? bills.Max(b => b.At.Hour) : 20;
                var sums = Enumerable.Range(0, 7).Select(_ => new decimal[end - start + 1]).ToArray();
                foreach (var (total, at) in bills)
                    sums[((int)at.DayOfWeek + 6) % 7][at.Hour - start] += total;
                var values = sums.Select(day => day.Select(v => (double)v).ToArray()).ToArray();
                return Results.Ok(new { startHour = start, endHour = end, values });
            }
        }).Allow(c => c.BusinessWide);
    }
}
