using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreLia.Models;

/// <summary>
/// The rest of the report row in SalesReportModels.cs, which holds its other members.
/// </summary>
public partial class SalesReportRowDto : ObservableObject
{
    public DateTimeOffset CreatedAtUtc { get; set; }

    public bool ExportedToSpreadSheet { get; set; }

    public string ClientName { get; set; } = "";
}
