/*
 * Holds the filters for a sales report request and the shapes of its result: one row per sale, one
 * summary per bill, and overall totals.
 */
using SyreLia.Enums;

namespace SyreLia.Models;

public class SalesReportBody
{
    public DateOnly? From { get; set; }
    public DateOnly? To { get; set; }
    public PaymentType? PaymentType { get; set; }
    public long? EmployeeId { get; set; }
    public long? UnitId { get; set; }
    public bool OnlyDiscounted { get; set; }
    public bool ShowItems { get; set; }
}

public partial class SalesReportRowDto
{
    public long BillId { get; set; }
    public long SaleId { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// The stored time is always treated as UTC, whatever its Kind, then converted to local time.
    /// </summary>
    public DateTime CreatedAtLocal => DateTime.SpecifyKind(CreatedAt, DateTimeKind.Utc).ToLocalTime();

    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string ProductBarCode { get; set; } = string.Empty;
    public double Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public PaymentType PaymentType { get; set; }
    public long? EmployeeId { get; set; }
    public string? EmployeeName { get; set; }
    public long? UnitId { get; set; }
    public string? UnitName { get; set; }

    public decimal Gross { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal Total { get; set; }
}

/// <summary>
/// Carries the row and bill lists together with a bill count and money totals as separate values.
/// </summary>
public record SalesReportDto(
    IReadOnlyList<SalesReportRowDto> Rows,
    IReadOnlyList<SalesReportBillDto> Bills,
    int BillCount,
    decimal TotalGross,
    decimal TotalDiscount,
    decimal TotalNet);

public partial class SalesReportBillDto
{
    public long BillId { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Unlike the row version, an existing Utc or Local Kind is respected, and UTC is assumed only
    /// when the Kind is Unspecified.
    /// </summary>
    public DateTime CreatedAtLocal =>
        CreatedAt.Kind != DateTimeKind.Unspecified ? CreatedAt.ToLocalTime() : DateTime.SpecifyKind(CreatedAt, DateTimeKind.Utc).ToLocalTime();

    public string ClientName { get; set; } = string.Empty;
    public PaymentType PaymentType { get; set; }
    public string EmployeeName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public bool ExportedToSpreadSheet { get; set; }
    public int ItemCount { get; set; }
    public decimal Gross { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal Total { get; set; }
}
