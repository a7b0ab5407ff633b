/*
 * Defines pay slip data: a list row with a derived remaining balance and a notifying status, the
 * products on a slip, a base of fields shared by the new slip body and the stored slip, and a
 * lookup of display texts for each status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SyreLia.Enums;

namespace SyreLia.Models;

public partial class PaySlipListItemDto : ObservableObject
{
    public long Id { get; set; }
    public string ClientName { get; set; } = string.Empty;
    public string? EmployeeFullName { get; set; }
    public string? UnitName { get; set; }
    public DateTime OrderDate { get; set; }
    public DateTime ExpectedFinishDate { get; set; }
    public decimal Total { get; set; }
    public decimal Deposit { get; set; }
    /// <summary>
    /// Computed on each read: Total 100 and Deposit 30 give 70; a deposit above the total gives a
    /// negative balance.
    /// </summary>
    public decimal RemainingBalance => Total - Deposit;

    /// <summary>
    /// Status is the row's only notifying member, so changing it updates the row's bindings.
    /// </summary>
    [ObservableProperty] private PaySlipStatus _status;
}

public class PaySlipProducts
{
    public string CodeOrBarcode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
}

/// <summary>
/// What a new pay slip sends and a stored one returns.
/// </summary>
public abstract class PaySlipBase
{
    public List<PaySlipProducts> Products { get; set; } = [];
    public DateTime OrderDate { get; set; }
    public DateTime ExpectedFinishDate { get; set; }
    public string Address { get; set; } = string.Empty;
    public string? PhoneNumber2 { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Deposit { get; set; }
}

public class NewPaySlipBody : PaySlipBase
{
    public long? ClientId { get; set; }
    public ClientDto? NewClient { get; set; }
    public long? EmployeeId { get; set; }
    public long? UnitId { get; set; }
}

public class PaySlipDto : PaySlipBase
{
    public long Id { get; set; }
    public ClientDto Client { get; set; } = new();
    public string? UnitName { get; set; }
}

public static class PaySlipStatusText
{
    /// <summary>
    /// Enum.GetValues lists every status, ordered by underlying value.
    /// </summary>
    public static IReadOnlyList<PaySlipStatus> All { get; } = Enum.GetValues<PaySlipStatus>();

    /// <summary>
    /// A status without a case here, such as an undefined number, shows its ToString result.
    /// </summary>
    public static string For(PaySlipStatus status) => status switch
    {
        PaySlipStatus.InWarehouse => "Në magazinë",
        PaySlipStatus.InDelivery => "Në dërgesë",
        PaySlipStatus.Returned => "E kthyer",
        PaySlipStatus.Cancelled => "E anuluar",
        PaySlipStatus.Finished => "E përfunduar",
        _ => status.ToString()
    };
}
