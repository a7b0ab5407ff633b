using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreLia.Models;

/// <summary>
/// The rest of the report bill in SalesReportModels.cs, which holds its other members.
/// </summary>
public partial class SalesReportBillDto : ObservableObject
{
    public DateTimeOffset CreatedAtUtc { get; set; }
}
