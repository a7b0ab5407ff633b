/*
 * Sidebar user control whose constructor loads its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SyreLia.Views;

public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        // Named child controls exist only after this call returns.
        InitializeComponent();
    }
}
