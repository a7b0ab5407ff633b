/*
 * Holds one employee for the employees list: plain record properties, a selectable flag that
 * notifies bindings, and Values, which formats the row's cells anew on each read.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreLia.Models;

public partial class Employee : ObservableObject
{
    public long Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public long? UnitId { get; set; }
    public string? UnitName { get; set; }
    public EmployeeType Type { get; set; }
    /// <summary>
    /// Values formats both dates with ToLocalTime, which treats a value of Unspecified kind as UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// The cells of the employees list, in the order of EmployeesViewModel.Columns.
    /// </summary>
    public IEnumerable<string> Values =>
    [
        Username,
        UnitName ?? "-",
        Type switch
        {
            EmployeeType.Manager => "Menaxher",
            EmployeeType.FinanceClerk => "Financier",
            _ => "I rregullt"
        },
        CreatedAt.ToLocalTime().ToString("dd/MM/yyyy"),
        UpdatedAt.ToLocalTime().ToString("dd/MM/yyyy")
    ];
}
