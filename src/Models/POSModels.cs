/*
 * Models a point-of-sale cart line and keeps its price, quantity, discount percent, discount
 * amount and displayed value in step as the user edits any one of them. It also defines a flat
 * product search item. The toolkit's generated change hooks drive the flow. A price or quantity
 * change re-syncs the discount and the value text. A percent or amount edit updates its
 * counterpart. Editing the value text works back to a new unit price. Guard flags stop these hooks
 * from re-entering each other, and bad input writes a message into QuantityError instead of
 * throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;

namespace SyreLia.Models;

public partial class POSCartLine : ObservableObject
{
    public long ProductId { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private double price;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    [NotifyPropertyChangedFor(nameof(QuantityText))]
    private double quantity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private decimal discountPercent;
    [ObservableProperty]
    private string discountPercentText = "0";
    [ObservableProperty]
    private string discountAmountText = "0.00";
    [ObservableProperty]
    private bool isSelected;
    [ObservableProperty]
    private string quantityError = string.Empty;
    [ObservableProperty]
    private string valueText = "0.00";

    /// <summary>
    /// Set while the code itself writes the discount properties, so the text-changed hooks ignore
    /// those writes.
    /// </summary>
    private bool _syncingDiscount;
    /// <summary>
    /// True when the user typed a money discount; that amount is then held fixed while gross
    /// changes.
    /// </summary>
    private bool _discountByAmount;
    private decimal _fixedDiscountAmount;
    private bool _refreshingValue;
    private bool _editingValue;

    public double MaxQuantity { get; set; }
    public double Vat { get; set; }

    public string BarCode { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;

    /// <summary>
    /// Unrounded price times quantity in decimal, shared by LineTotal, FormatAmount and both
    /// discount-sync paths.
    /// </summary>
    private decimal GrossDecimal => (decimal)Price * (decimal)Quantity;

    public double LineTotal
    {
        get
        {
            decimal gross = GrossDecimal;
            // Example: price 12.50, quantity 3, 10% gives gross 37.50, discount 3.75 and total
            // 33.75; the decimal Math.Round defaults to banker's rounding.
            decimal discount = gross * DiscountPercent / 100m;
            return (double)Math.Round(gross - discount, 2);
        }
    }

    /// <summary>
    /// These are computed in double from the rounded gross, separately from LineTotal's decimal
    /// path.
    /// </summary>
    public double GrossLineTotal => Math.Round(Price * Quantity, 2);
    public double DiscountAmount => Math.Round(GrossLineTotal * (double)DiscountPercent / 100.0, 2);

    /// <summary>
    /// The getter shows up to three decimals, so 2.5 gives "2.5" and 3 gives "3".
    /// </summary>
    public string QuantityText
    {
        get => Quantity.ToString("0.###", CultureInfo.InvariantCulture);
        set
        {
            // Accepts a comma or a dot as the decimal separator; a non-number or a value of zero
            // or less keeps the old Quantity and only sets an error.
            if (!double.TryParse((value ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double parsed) || parsed <= 0)
            {
                QuantityError = "Shkruani një numër";
                return;
            }
            // The unit of measure decides whether decimals are allowed.
            if (Constants.QuantityRules.GetError(parsed, Unit) is { } ruleError)
            {
                QuantityError = ruleError;
                return;
            }
            QuantityError = string.Empty;
            Quantity = parsed;
        }
    }

    /// <summary>
    /// Rounds to two places and drops trailing zeros: 12.3456 gives "12.35", 10 gives "10".
    /// </summary>
    private static string FormatPercent(decimal percent) =>
        Math.Round(percent, 2)
            .ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Always derives the amount from the current percent, with two fixed decimals.
    /// </summary>
    private string FormatAmount() =>
        Math.Round(GrossDecimal * DiscountPercent / 100m, 2)
            .ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs after price or quantity changes. In percent mode the percent is kept and only the
    /// amount text is refreshed.
    /// </summary>
    private void RecalculateDiscount()
    {
        if (_syncingDiscount) return;
        _syncingDiscount = true;
        try
        {
            decimal gross = GrossDecimal;
            if (_discountByAmount)
            {
                // In amount mode the amount is kept and the percent is recomputed: amount 5 on
                // gross 50 gives 10%. If gross drops to zero or to the amount or below, amount
                // mode is abandoned and the discount resets to 0.
                if (gross > 0m && _fixedDiscountAmount < gross)
                {
                    DiscountPercent = _fixedDiscountAmount / gross * 100m;
                    DiscountPercentText = FormatPercent(DiscountPercent);
                }
                else
                {
                    _discountByAmount = false;
                    _fixedDiscountAmount = 0m;
                    DiscountPercent = 0m;
                    DiscountPercentText = "0";
                }
            }
            DiscountAmountText = FormatAmount();
        }
        finally { _syncingDiscount = false; }
    }
    private void RefreshValueText()
    {
        // Skipped while OnValueTextChanged sets Price, so the user's typed value is not replaced
        // by the recomputed rounded total.
        if (_editingValue) return;
        _refreshingValue = true;
        try
        {
            ValueText = LineTotal.ToString("0.00", CultureInfo.InvariantCulture);
        }
        finally { _refreshingValue = false; }
    }

    partial void OnPriceChanged(double value)
    {
        RecalculateDiscount();
        RefreshValueText();
    }
    partial void OnQuantityChanged(double value)
    {
        RecalculateDiscount();
        RefreshValueText();
    }
    /// <summary>
    /// Only the value text follows here; whichever path changed the percent is responsible for the
    /// amount text.
    /// </summary>
    partial void OnDiscountPercentChanged(decimal value)
    {
        RefreshValueText();
    }

    partial void OnDiscountPercentTextChanged(string value)
    {
        // Ignored when the code itself writes the text, to avoid a feedback loop with
        // RecalculateDiscount and OnDiscountAmountTextChanged.
        if (_syncingDiscount) return;
        string cleaned = (value ?? string.Empty).Trim().Replace(',', '.');
        // Empty input means 0. Unparsable input, or a percent outside 0–100, is dropped silently
        // and the previous percent stays.
        if (cleaned.Length == 0) cleaned = "0";
        if (!decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed))
            return;
        if (parsed < 0m || parsed > 100m)
            return;

        // Typing a percent switches back to percent mode.
        _discountByAmount = false;
        _fixedDiscountAmount = 0m;
        _syncingDiscount = true;
        try
        {
            DiscountPercent = parsed;
            DiscountAmountText = FormatAmount();
        }
        finally { _syncingDiscount = false; }
    }

    partial void OnDiscountAmountTextChanged(string value)
    {
        if (_syncingDiscount) return;
        string cleaned = (value ?? string.Empty).Trim().Replace(',', '.');
        if (cleaned.Length == 0) cleaned = "0";
        // Amount errors are reported through QuantityError as well.
        if (!decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed) || parsed < 0m)
        {
            QuantityError = "Zbritja nuk është valide";
            return;
        }
        decimal gross = GrossDecimal;
        // The amount must be strictly below gross; for example, gross 40 with amount 8 gives 20%
        // and the percent text "20".
        if (gross <= 0m || parsed >= gross)
        {
            QuantityError = "Zbritja duhet të jetë më e vogël se vlera";
            return;
        }
        QuantityError = string.Empty;

        // An amount of zero leaves amount mode, so later gross changes keep the zero percent.
        _discountByAmount = parsed > 0m;
        _fixedDiscountAmount = parsed;
        _syncingDiscount = true;
        try
        {
            DiscountPercent = parsed / gross * 100m;
            DiscountPercentText = FormatPercent(DiscountPercent);
        }
        finally { _syncingDiscount = false; }
    }

    /// <summary>
    /// Works back from the typed line value to the unit price before discount.
    /// </summary>
    partial void OnValueTextChanged(string value)
    {
        if (_refreshingValue) return;
        if (!decimal.TryParse((value ?? string.Empty).Trim().Replace(',', '.'),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out decimal parsed) || parsed <= 0m)
        {
            QuantityError = "Vlera nuk është valide";
            return;
        }
        // With zero quantity, the division below would divide by zero, so it returns without an
        // error.
        if (Quantity <= 0) return;

        decimal basePrice;
        if (_discountByAmount)
        {
            // In amount mode the fixed amount is added back, for example value 90 plus 5 gives 95.
            basePrice = parsed + _fixedDiscountAmount;
        }
        else
        {
            if (DiscountPercent >= 100m)
            {
                QuantityError = "Vlera nuk është valide";
                return;
            }
            // In percent mode the discount is undone; for example, value 90 at 10% gives 100, and
            // with quantity 4 the price is 25.
            basePrice = parsed / (1m - DiscountPercent / 100m);
        }
        QuantityError = string.Empty;
        // Setting Price fires OnPriceChanged, which re-syncs the discount but skips
        // RefreshValueText while this flag is set.
        _editingValue = true;
        try { Price = (double)(basePrice / (decimal)Quantity); }
        finally { _editingValue = false; }
    }
}

/// <summary>
/// Plain search result data; Barcode, Id and UnitStock can change after creation, while the other
/// members are init-only.
/// </summary>
public sealed class POSProductSearchItem
{
    public ProductDto? Product { get; init; }
    public string Barcode { get; set; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public long Id { get; set; }
    public string Name { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;

    public double Price { get; init; }
    public double MaxQuantity { get; init; }
    public double Vat { get; init; }
    public decimal UnitStock { get; set; }
}
