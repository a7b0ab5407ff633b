using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SyreLia.Enums;

namespace SyreLia.Models;

public partial class SalesReportBillDto : ObservableObject
{
    public long BillId { get; set; }

    public string ClientName { get; set; } = "";

    public string EmployeeName { get; set; } = "";
    public string UnitName { get; set; } = "";

    public DateTimeOffset CreatedAtUtc { get; set; }

    /// <summary>
    /// Same local conversion as the item row, so bill and item views agree on displayed times.
    /// </summary>
    public DateTime CreatedAtLocal => CreatedAtUtc.ToLocalTime().DateTime;

    public PaymentType PaymentType { get; set; }

    public bool ExportedToSpreadSheet { get; set; }

    public decimal DiscountAmount { get; set; }
}
