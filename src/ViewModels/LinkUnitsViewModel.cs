/*
 * Lets the user match spreadsheet header columns to existing units. Rows start from the saved
 * header links, and every change to a row's selection runs the checks again. The result is a map
 * from each header to a unit id. Options holds the Skip entry first, then the given units.
 * Validate runs on each Selected change: it marks duplicate rows, sets one warning and decides
 * CanContinue.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreLia.ViewModels;

/// <summary>
/// Kolonat e rreshtit të parë të Excel-it (p.sh. "Sasia", "Cmimi") që s'kanë
/// ekuivalente në sistem → duhet lidhur manualisht me njësi ekzistuese.
/// </summary>
public partial class LinkUnitsViewModel : ObservableObject
{
    public ObservableCollection<UnitOption> Options { get; } =
        new(new[] { UnitOption.Skip });

    public ObservableCollection<UnitLinkRow> Rows { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWarning))]
    private string _warning = string.Empty;
    public bool HasWarning => Warning.Length > 0;

    [ObservableProperty]
    private bool _canContinue;

    public LinkUnitsViewModel(IEnumerable<UnitOption> units,
        IEnumerable<string> headers,
        IReadOnlyDictionary<string, long> savedLinks)
    {
        foreach (var u in units) Options.Add(u);

        foreach (var h in headers)
        {
            var row = new UnitLinkRow { Header = h };
            // A saved id that matches no current option falls back to Skip.
            if (savedLinks.TryGetValue(h, out var savedId))
                row.Selected = Options.FirstOrDefault(o => o.Id == savedId) ?? UnitOption.Skip;

            // Each row gets its own handler, so changing any row's selection runs the checks for
            // all rows again.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(UnitLinkRow.Selected))
                    Validate();
            };
            Rows.Add(row);
        }

        // Runs once at the end so that pre-filled selections already show duplicate flags and the
        // warning.
        Validate();
    }

    private void Validate()
    {
        var linked = Rows.Where(r => r.Selected.Id is not null).ToList();

        // Duplikatet: dy+ kolona të lidhura te e njëjta njësi.
        var duplicateIds = linked.GroupBy(r => r.Selected.Id)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();

        // Every row is set again, not only linked ones. Example: columns A and B both point to
        // unit 7, so both are flagged. Setting B to Skip empties the set and A is unflagged too.
        foreach (var r in Rows)
            r.IsDuplicate = r.Selected.Id is long id && duplicateIds.Contains(id);

        // Njësitë ekzistuese pa asnjë kolonë lidhur — vetëm paralajmërim.
        var unmapped = Options
            .Where(o => o.Id is not null && linked.All(r => r.Selected.Id != o.Id))
            .Select(o => o.Name)
            .ToList();

        // The duplicate message takes priority. The warning about units with no column shows only
        // when there are no duplicates.
        Warning = duplicateIds.Count > 0
            ? "Një njësi nuk mund të lidhet me më shumë se një kolonë."
            : unmapped.Count > 0
                ? $"Asnjë kolonë nuk është lidhur me: {string.Join(", ", unmapped)}. Sasitë e tyre nuk do të ndryshohen."
                : string.Empty;

        // Needs at least one linked column and no duplicates. Units left without a column only
        // raise a warning and do not block.
        CanContinue = linked.Count > 0 && duplicateIds.Count == 0;
    }

    /// <summary>header → UnitId (null = skip).</summary>
    public Dictionary<string, long?> BuildColumnMap()
    {
        var map = new Dictionary<string, long?>();
        // Every header gets an entry, and skipped ones map to null. If a header appears twice, the
        // later row's value overwrites the earlier one.
        foreach (var r in Rows) map[r.Header] = r.Selected.Id;
        return map;
    }
}
