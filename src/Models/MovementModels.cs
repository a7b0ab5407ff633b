/*
 * Defines data shapes for stock movements between units and for cash register history: a movement
 * list row with its line texts and a notifying exported flag, an export reply with both cities and
 * priced lines, a new movement body of product ids and quantities, and a page of cash rows with
 * totals.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreLia.Models;

public partial class MovementListItemDto : ObservableObject
{
    public long Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string FromUnitName { get; set; } = string.Empty;
    public string ToUnitName { get; set; } = string.Empty;
    public string EmployeeName { get; set; } = string.Empty;
    public IEnumerable<MovementLineDto> Lines { get; set; } = [];

    /// <summary>
    /// Exported is the only member here that raises change notifications.
    /// </summary>
    [ObservableProperty] private bool _exported;
}

public class MovementLineDto
{
    public string LineText { get; set; } = string.Empty;
}

public class MovementExportResponse
{
    public string FromCity { get; set; } = string.Empty;
    public string ToCity { get; set; } = string.Empty;
    public List<MovementExportLineDto> Lines { get; set; } = [];
}

public class MovementExportLineDto
{
    public string Barcode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Quantities are double, so fractional amounts such as 0.5 fit, while prices use decimal.
    /// </summary>
    public double Quantity { get; set; }
    public decimal PurchasePrice { get; set; }
}

public class NewMovementBody
{
    public long FromUnitId { get; set; }
    public long ToUnitId { get; set; }
    public List<ProductMovementBody> Products { get; set; } = [];
}

public class ProductMovementBody
{
    public long ProductId { get; set; }
    public double Quantity { get; set; }
}

public class CashHistoryDto
{
    public IEnumerable<CashMovementRowDto> Rows { get; set; } = [];
    public int TotalCount { get; set; }
    public decimal TotalDeposits { get; set; }
    public decimal TotalWithdrawals { get; set; }
    public decimal TotalCashSales { get; set; }
}
