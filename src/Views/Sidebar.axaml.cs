using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SyreLia.Views;

public class Sidebar : UserControl
{
    public Sidebar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading Sidebar.axaml; the constructor always loads it.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
