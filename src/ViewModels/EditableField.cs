/*
 * Holds a named, bindable text value; a non-null Options list, even an empty one, makes HasOptions
 * true.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreLia.ViewModels;

public partial class EditableField(
        string name,
        string value,
        List<string>? options
) : ObservableObject
{
    public string Name { get; } = name;

    public List<string>? Options { get; } = options;

    [ObservableProperty]
    private string _value = value;

    public bool HasOptions => Options is not null;
}
