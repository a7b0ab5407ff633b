using Avalonia.Controls;
using Avalonia.Controls.Templates;
using SyreLia.ViewModels;

namespace SyreLia;

/// <summary>
/// Shows a view model through the view of the same name; the modules are views already, so it
/// only serves view models derived from ViewModelBase.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null) return null;
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is null
            ? new TextBlock { Text = "Nuk u gjet: " + name }
            : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
