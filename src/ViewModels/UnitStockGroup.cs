using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SyreLia.ViewModels
{
    public sealed record UnitChoice(long Id, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>One product, as a card: total for the whole fleet + one
    /// line per unit that has any quantity recorded.</summary>
    public partial class UnitStockGroup : ObservableObject
    {
        /// <summary>
        /// Set by From or Initialize before any command runs; until then it is null.
        /// </summary>
        private UnitStockViewModel _vm = null!;

        public long ProductId { get; init; }
        public string Name { get; init; } = "-";
        public string Barcode { get; init; } = "-";
        /// <summary>Raw product barcode ("" when unknown).</summary>
        public string RawBarcode { get; init; } = string.Empty;
        public string Code { get; init; } = "-";

        /// <summary>Sum of every unit's quantity. 0 = nothing stocked.</summary>
        [ObservableProperty]
        private string _totalText = "0";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Chevron))]
        private bool _isExpanded;

        public string Chevron => IsExpanded ? "▾" : "▸";

        public ObservableCollection<UnitStockLine> Units { get; } = new();

        /// <summary>
        /// Sets the owner view model, then builds the unit options for any new lines already on the
        /// card.
        /// </summary>
        internal void Initialize(UnitStockViewModel vm) { _vm = vm; RefreshAvailableUnits(); }

        [RelayCommand]
        private void Toggle() => IsExpanded = !IsExpanded;

        /// <summary>Two new lines must not pick the same unit: keep the
        /// options fresh as units are chosen, removed, or de-selected.</summary>
        internal void RefreshAvailableUnits()
        {
            // Only new lines pick a unit, so loaded lines never need their options rebuilt.
            foreach (var line in Units.Where(u => u.IsNew)) line.RefreshAvailableUnits(_vm.UnitOptions);
        }

        [RelayCommand]
        private void AddLine()
        {
            // Unit options must be present before a new line builds its list from them.
            _vm.EnsureUnitsLoaded();
            Units.Add(new UnitStockLine(this));
            RefreshAvailableUnits();
        }

        internal void RemoveLine(UnitStockLine line)
        {
            Units.Remove(line);
            RefreshAvailableUnits();
            // Removing a line frees its unit, so sibling lines must re-check their validity and
            // options.
            LineChanged(line);
        }

        /// <summary>Any change to a product's quantities invalidates its own
        /// lines' "already recorded" judgement.</summary>
        internal void LineChanged(UnitStockLine line)
        {
            // Every related line's "already recorded" judgement may change.
            foreach (var other in Units) other.RefreshValidity();
            RefreshAvailableUnits();
            // The view model is told of the change after the card's own lines are brought up to
            // date.
            _vm.OnLineChanged(line);
        }

        internal void RecalculateTotal()
        {
            // Uses committed quantities only, so the total changes on save rather than as the user
            // types.
            TotalText = Format(Units.Sum(u => u.CommittedQuantity));
        }

        internal static string Format(decimal value)
            => value.ToString("0.###", CultureInfo.InvariantCulture);

        private static string OrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();

        internal static UnitStockGroup From(StockGroupDto dto, UnitStockViewModel vm)
        {
            var group = new UnitStockGroup
            {
                _vm = vm,
                ProductId = dto.ProductId,
                Name = OrDash(dto.Name),
                Barcode = OrDash(dto.Barcode),
                RawBarcode = dto.Barcode?.Trim() ?? string.Empty,
                Code = OrDash(dto.Code),
                TotalText = Format(dto.Total),
            };
            foreach (var u in dto.Units)
            {
                // Falls back from name to city to a numbered label, so every loaded line shows
                // some text.
                var name = !string.IsNullOrWhiteSpace(u.Name) ? u.Name!.Trim()
                    : !string.IsNullOrWhiteSpace(u.City) ? u.City!.Trim()
                    : $"Njësia #{u.UnitId}";
                group.Units.Add(new UnitStockLine(group, u.UnitId, name, u.Quantity));
            }
            return group;
        }
    }

    /// <summary>One unit on one product's card. Existing lines show the unit
    /// name and edit the quantity in place; the blank "add" line picks its
    /// unit from the list of units that have no quantity yet.</summary>
    public partial class UnitStockLine : ObservableObject
    {
        /// <summary>Units not already on this product's card.</summary>
        public ObservableCollection<UnitChoice> AvailableUnits { get; } = new();

        internal UnitStockLine(UnitStockGroup owner, long unitId, string unitName, decimal quantity)
        {
            Owner = owner;
            UnitId = unitId;
            _unitName = unitName;
            _originalQuantity = quantity;
            _quantityText = UnitStockGroup.Format(quantity);
        }

        internal UnitStockLine(UnitStockGroup owner)
        {
            Owner = owner;
            _isNew = true;
            // An empty quantity text does not parse, so a new line only becomes valid once a
            // quantity is typed.
            _unitName = string.Empty; // "" = nothing picked yet; the combo shows its placeholder
            _quantityText = string.Empty;
        }

        public UnitStockGroup Owner { get; }
        public long? UnitId { get; private set; }
        public long? EffectiveUnitId => IsNew ? SelectedUnit?.Id : UnitId;

        private decimal _originalQuantity;

        /// <summary>This line's contribution to its product's total.</summary>
        internal decimal CommittedQuantity => IsNew ? 0 : _originalQuantity;

        internal bool TryGetQuantity(out decimal value)
        {
            // Commas are read as decimal points, so "2,5" and "2.5" both parse as 2.5.
            // AllowDecimalPoint alone rejects signs, spaces between digits and thousands
            // separators, so negative quantities never parse.
            var ok = decimal.TryParse(QuantityText.Trim().Replace(',', '.'),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
            // Rounds to the three decimals that Format shows, so 1.2345 compares and saves as
            // 1.235 (banker's rounding may apply at exact halves). On a failed parse the value is
            // 0, but the false return still stands.
            value = Math.Round(value, 3);
            return ok;
        }

        internal bool IsEdited => IsNew
            ? SelectedUnit is not null || QuantityText.Trim().Length > 0
            : !TryGetQuantity(out var q) || q != _originalQuantity;

        /// <summary>True when the line is left exactly as loaded (nothing to
        /// save) or when the new line is filled in sensibly.</summary>
        public bool IsValid
        {
            get
            {
                if (!IsEdited) return true;
                if (!TryGetQuantity(out var q)) return false;
                if (!IsNew) return true;
                // A new line must have a genuine, still-unused unit.
                var unit = SelectedUnit;
                return unit is not null
                    && !Owner.Units.Any(o => o != this && o.EffectiveUnitId == unit.Id);
            }
        }

        internal void RefreshValidity() => OnPropertyChanged(nameof(IsValid));

        /// <summary>Fold the line back into its loaded state once saved: the
        /// displayed quantity is the normalized value that was sent, so the
        /// grid text and the saved state can never drift apart.</summary>
        internal void Commit()
        {
            // Commit is only expected on lines that passed validation; if the text does not parse,
            // the saved quantity becomes 0.
            TryGetQuantity(out var q);
            _originalQuantity = q;
            if (IsNew)
            {
                var unit = SelectedUnit;
                // Only a picked unit takes over UnitId and UnitName; with none picked the line
                // stays without a unit id even though it is no longer new.
                if (unit is not null) { UnitId = unit.Id; UnitName = unit.Name; }
            }
            IsNew = false;
            QuantityText = UnitStockGroup.Format(q);
        }

        internal void RefreshAvailableUnits(IEnumerable<UnitChoice> all)
        {
            // Lines without a resolved unit, such as a blank new line, reserve nothing.
            var taken = Owner.Units.Where(o => o != this && o.EffectiveUnitId.HasValue)
                       .Select(o => o.EffectiveUnitId!.Value).ToHashSet();
            // The line's own current choice stays in its list even when another line holds it, so
            // the combo never loses its selected item.
            var wanted = all.Where(u => !taken.Contains(u.Id) || u == SelectedUnit).ToList();

            // Remove first, then add - otherwise ComboBox keeps the stale
            // selection row and renders it as a phantom blank entry.
            for (var i = AvailableUnits.Count - 1; i >= 0; i--)
                if (!wanted.Contains(AvailableUnits[i])) AvailableUnits.RemoveAt(i);
            foreach (var unit in wanted)
                if (!AvailableUnits.Contains(unit)) AvailableUnits.Add(unit);
        }

        [ObservableProperty]
        private string _unitName;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsValid))]
        private string _quantityText;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsValid))]
        private bool _isNew;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsValid))]
        private UnitChoice? _selectedUnit;

        /// <summary>
        /// Every keystroke re-validates the whole card, since one change can affect siblings.
        /// </summary>
        partial void OnQuantityTextChanged(string value) => Owner.LineChanged(this);
        partial void OnSelectedUnitChanged(UnitChoice? value) => Owner.LineChanged(this);

        [RelayCommand]
        private void Remove() => Owner.RemoveLine(this);
    }

    internal sealed class StockGroupDto
    {
        public long ProductId { get; set; }
        public string? Name { get; set; }
        public string? Barcode { get; set; }
        public string? Code { get; set; }
        public decimal Total { get; set; }
        public List<StockLineDto> Units { get; set; } = new();
    }

    internal sealed class StockLineDto
    {
        public long UnitId { get; set; }
        public string? Name { get; set; }
        public string? City { get; set; }
        public decimal Quantity { get; set; }
    }

    /// <summary>Mirrors the spreadsheet import response.</summary>
    internal sealed class UnitStockImportResponse
    {
        public bool DryRun { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Unchanged { get; set; }
        public List<SkippedItemDto> SkippedItems { get; set; } = new();
    }

    internal sealed class SkippedItemDto
    {
        public string? Barcode { get; set; }
        public string? Header { get; set; }
        public string? Reason { get; set; }
    }

    /// <summary>Per-file results summed into one summary for the user.</summary>
    internal sealed class ImportTotals
    {
        public int Created { get; private set; }
        public int Updated { get; private set; }
        public int Unchanged { get; private set; }
        public List<SkippedItemDto> Skipped { get; } = new();

        public void Add(UnitStockImportResponse r)
        {
            // Counts from each file are added, and skipped items are kept in file order.
            Created += r.Created; Updated += r.Updated; Unchanged += r.Unchanged;
            Skipped.AddRange(r.SkippedItems);
        }
    }

    internal sealed class SaveUnitStockResponse
    {
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Unchanged { get; set; }
        public List<ProductTotalDto> Totals { get; set; } = new();
    }

    internal sealed class ProductTotalDto
    {
        public long ProductId { get; set; }
        public decimal Total { get; set; }
    }

    public sealed record StockProductItem(long Id, string Name, string Code, string Barcode, decimal Price)
    {
        /// <summary>Human labels: empty values read as "-" instead
        /// of a blank cell.</summary>
        public string CodeText => Code.Length > 0 ? Code : "-";
        public string BarcodeText => Barcode.Length > 0 ? Barcode : "-";
        /// <summary>
        /// Always two decimals with a point, whatever the machine's culture.
        /// </summary>
        public string PriceText => Price.ToString("0.00", CultureInfo.InvariantCulture) + " €";
    }
}
