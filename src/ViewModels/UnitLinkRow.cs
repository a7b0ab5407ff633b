/*
 * UnitLinkRow pairs a Header with a chosen UnitOption, starting on the shared Skip option whose Id
 * is null; UnitOption.ToString returns Name.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreLia.ViewModels;

public sealed record UnitOption(long? Id, string Name)
{
    public static readonly UnitOption Skip = new(null, "Mos importo");
    public override string ToString() => Name;
}

public partial class UnitLinkRow : ObservableObject
{
    public string Header { get; init; } = string.Empty;
    [ObservableProperty]
    private UnitOption _selected = UnitOption.Skip;
    [ObservableProperty]
    private bool _isDuplicate;
}
