/*
 * Defines cash movement kinds that serialize to JSON as names, plus a labeled option record.
 */
using System.Text.Json.Serialization;

namespace SyreLia.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CashMovementType
{
    /// <summary>
    /// Numbering starts at one, so a default zero matches no named kind.
    /// </summary>
    Opening = 1,
    Deposit = 2,
    Withdrawal = 3,
    Sale = 4,
    Closing = 5
}

/// <summary>
/// Value is nullable, so an option can carry no movement type.
/// </summary>
public record MovementTypeOption(string Label, CashMovementType? Value);
