// Stand-in for the SyreLia REST API, written from the client's calls (contract §8).
// The sales report over the bills held: filters (local dates, payment type, employee, unit,
// discounted only), bills, optional item rows, totals over the filtered bills.
namespace SyreLiaApi;

public record SalesReportBody(DateOnly? From, DateOnly? To, int? PaymentType, long? EmployeeId, long? UnitId,
    bool OnlyDiscounted, bool ShowItems);

public static class ReportRoutes
{
    public static void MapReports(this WebApplication app)
    {
        app.MapPost("api/reports/sales", (SalesReportBody b, Caller me, Store s) =>
        {
            // A manager only ever sees their own unit.
            if (me.IsManager && me.UnitId is null) return Http.Err(400, "manager-has-no-unit");
            var unitId = me.IsManager ? me.UnitId : b.UnitId;
            lock (s.Lock)
            {
                var bills = s.Bills.Where(x => x.BusinessId == me.BusinessId
                        && Q.InRange(Q.LocalDay(x.CreatedAt), b.From, b.To)
                        && (b.PaymentType is null || x.PaymentType == b.PaymentType)
                        && (b.EmployeeId is null || x.EmployeeId == b.EmployeeId)
                        && (unitId is null || x.UnitId == unitId)
                        && (!b.OnlyDiscounted || x.Gross - x.Total > 0.005m))
                    .OrderByDescending(x => x.CreatedAt).ThenByDescending(x => x.Id).ToList();

                var rows = !b.ShowItems ? [] : bills.SelectMany(x => x.Lines.Select(l => (object)new
                {
                    billId = x.Id, saleId = l.Id, createdAt = x.CreatedAt,
                    productCode = l.Code, productName = l.Name, productBarCode = l.Barcode,
                    quantity = l.Quantity, unitPrice = l.UnitPrice, discountPercent = l.DiscountPercent,
                    paymentType = x.PaymentType, employeeId = x.EmployeeId, employeeName = s.BillEmployeeName(x),
                    unitId = x.UnitId, unitName = s.UnitName(me.BusinessId, x.UnitId) ?? "",
                    gross = l.Gross, discountAmount = l.Gross - l.Total, total = l.Total
                })).ToList();

                var billDtos = bills.Select(x => new
                {
                    billId = x.Id, createdAt = x.CreatedAt, clientName = s.BillClientName(x), paymentType = x.PaymentType,
                    employeeName = s.BillEmployeeName(x), unitName = s.UnitName(me.BusinessId, x.UnitId) ?? "",
                    exportedToSpreadSheet = x.Exported, itemCount = x.Lines.Count,
                    gross = x.Gross, discountAmount = x.Gross - x.Total, total = x.Total
                }).ToList();

                decimal gross = bills.Sum(x => x.Gross), net = bills.Sum(x => x.Total);
                return Results.Ok(new
                {
                    rows, bills = billDtos, billCount = bills.Count,
                    totalGross = gross, totalDiscount = gross - net, totalNet = net
                });
            }
        }).Allow(c => c.BusinessWide || c.IsManager);
    }
}
