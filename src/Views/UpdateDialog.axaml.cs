/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class UpdateDialog : UserControl
{
    public UpdateDialog()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
