/*
 * Holds one client table row: id, source record, cell texts in column order, and whether it is
 * ticked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SyreLia.Models;

namespace SyreLia.ViewModels;

public partial class ClientRowDisplay : ObservableObject
{
    public ClientDto? Source { get; set; }

    [ObservableProperty]
    private long id;

    [ObservableProperty]
    private List<string> cells = [];

    [ObservableProperty]
    private bool isSelected;
}
