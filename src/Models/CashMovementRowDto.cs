/*
 * Immutable cash movement row as serialized, with JsonIgnore display helpers derived from the
 * positional values.
 */
using System;
using System.Text.Json.Serialization;

namespace SyreLia.Models
{
    public record CashMovementRowDto(
        long Id,
        long CashRegisterId,
        string RegisterCode,
        long UnitId,
        string UnitName,

        CashMovementType Type,
        decimal Amount,
        string? Note,
        long EmployeeId,
        string? EmployeeName,

        DateTime CreatedAt,
        DateOnly BusinessDate)
    {
        /// <summary>
        /// Reads CreatedAt as UTC and converts it to local time.
        /// </summary>
        [JsonIgnore]
        public DateTime CreatedAtLocal => DateTime.SpecifyKind(CreatedAt, DateTimeKind.Utc).ToLocalTime();

        /// <summary>
        /// Known types get fixed labels; other values fall back to the enum name.
        /// </summary>
        [JsonIgnore]
        public string TypeLabel => Type switch
        {
            CashMovementType.Opening => "Hapje",
            CashMovementType.Deposit => "Depozitë",
            CashMovementType.Withdrawal => "Tërheqje",
            CashMovementType.Sale => "Shitje",
            CashMovementType.Closing => "Mbyllje",
            _ => Type.ToString()
        };

        /// <summary>
        /// Uses a fixed label when EmployeeName is null.
        /// </summary>
        [JsonIgnore]
        public string EmployeeDisplay => EmployeeName ?? "Pronari";

        /// <summary>
        /// Only withdrawals flip sign: an Amount of 50 gives -50.
        /// </summary>
        [JsonIgnore]
        public decimal SignedAmount => Type == CashMovementType.Withdrawal ? -Amount : Amount;
    }
}
