using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SyreLia.Enums;

namespace SyreLia.Models;

public partial class SalesReportRowDto : ObservableObject
{
    public long BillId { get; set; }

    public string EmployeeName { get; set; } = "";
    public string UnitName { get; set; } = "";

    public DateTimeOffset CreatedAtUtc { get; set; }

    /// <summary>
    /// Converted with the machine's current offset, so the same bill can show different times on
    /// machines in different zones.
    /// </summary>
    public DateTime CreatedAtLocal => CreatedAtUtc.ToLocalTime().DateTime;

    public PaymentType PaymentType { get; set; }

    public decimal DiscountAmount { get; set; }
    public decimal DiscountPercent { get; set; }

    public bool ExportedToSpreadSheet { get; set; }

    public decimal Total { get; set; }

    public string ClientName { get; set; } = "";

    // Solo llenos si showItems = true
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public string? ProductBarCode { get; set; }
    public double Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}
