/*
 * Avalonia user control whose constructor only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Data;

namespace SyreLia.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
