/*
 * Navigation tree node with a fixed key and label, an observable copy of the given children (empty
 * for null), and notifying expanded and selected flags.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreLia.Models;

public partial class NavItem(string key, string label, IEnumerable<NavItem>? children = null) : ObservableObject
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public ObservableCollection<NavItem> Children { get; } = new(children ?? []);
    public bool HasChildren => Children.Count > 0;

    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isSelected;
}
