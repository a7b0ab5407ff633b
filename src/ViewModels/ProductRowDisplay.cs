/*
 * Holds one product row's id, creation text, cell strings and selection flag as properties that
 * raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;

namespace SyreLia.ViewModels;

public partial class ProductRowDisplay : ObservableObject
{
    [ObservableProperty]
    private long _id;

    [ObservableProperty]
    private string _createdAt = string.Empty;

    /// <summary>
    /// Only assigning a new list notifies; editing this list in place raises no change event.
    /// </summary>
    [ObservableProperty]
    private List<string> _cells = new List<string>();

    [ObservableProperty]
    private bool _isSelected = false;
}
