/*
 * Checks a quantity against its unit: decimal-capable units allow up to three fractional digits,
 * and all others, blank units included, require whole numbers.
 */
using System;
using System.Collections.Generic;

namespace SyreLia.Constants;

public static class QuantityRules
{
    private const int MaxDecimals = 3;

    /// <summary>
    /// Built from indices 2 to 4 of the unit list, "Kg", "Lit" and "M"; reordering that array
    /// changes which units accept decimals.
    /// </summary>
    private static readonly HashSet<string> DecimalUnits = new(StringComparer.OrdinalIgnoreCase)
    {
        SpreadSheetColumns.AllowedQuantityUnitValues.Values[2],
        SpreadSheetColumns.AllowedQuantityUnitValues.Values[3],
        SpreadSheetColumns.AllowedQuantityUnitValues.Values[4]
    };

    public static bool RequiresWholeNumber(string unit)
        => string.IsNullOrWhiteSpace(unit) || !DecimalUnits.Contains(unit.Trim());

    public static string? GetError(double quantity, string unit)
    {
        if (double.IsNaN(quantity) || double.IsInfinity(quantity) || quantity <= 0)
            return "Sasi jo valide";

        if (RequiresWholeNumber(unit))
        {
            return Math.Abs(quantity - Math.Round(quantity)) > 1e-9
                ? $"Njësia \"{unit}\" pranon vetëm numra të plotë"
                : null;
        }

        // Example: 1.2345 Kg scales to 1234.5, which is 0.5 from an integer, so it fails; 1.234
        // passes.
        var scaled = quantity * Math.Pow(10, MaxDecimals);
        return Math.Abs(scaled - Math.Round(scaled)) > 1e-6
            ? $"Maksimumi {MaxDecimals} shifra pas presjes"
            : null;
    }
}
