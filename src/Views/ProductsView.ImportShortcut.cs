using System;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;

using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class ProductsView : UserControl
{
    public ProductsView () : this(App.Services)
    {
        // Tunnel routing with handledEventsToo lets this handler see the keystroke before child
        // controls, even when one of them has already handled it.
        AddHandler(
            KeyDownEvent,
            HandleGlobalKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: true
        );
    }

    private async void HandleGlobalKeyDown (object? sender, KeyEventArgs e)
    {
        // Solo nos interesa Ctrl + I
        if (e.Key != Key.I || !e.KeyModifiers.HasFlag(KeyModifiers.Control)) {
            return;
        }

        if (DataContext is not ProductsViewModel vm) {
            return;
        }

        e.Handled = true;

        bool imported = await SpreadsheetImporter.TrySelectAndImportUnitAsync();

        if (imported) {
            await vm.LoadAsync();
        }
    }
}
