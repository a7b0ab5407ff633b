/*
 * Builds the point-of-sale window's cart row in code and toggles which cart line is selected when
 * a row is tapped. BuildCartLine wraps a nine-column Grid in a Border, and its cells bind by path
 * to the row's CartLineViewModel. CartText makes the read-only cells and CartInput the editable
 * ones. A tap writes the window's POSViewModel.SelectedCartLine, while the row's "selected" class
 * follows the line's own IsSelected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SyreLia.ViewModels;
using SyreLia.Models;

namespace SyreLia.Views;

public partial class POSWindow : Window, IDialogHost
{
    public POSWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A tap on the selected row clears the selection to null, and a tap on any other row selects
    /// it.
    /// </summary>
    private void OnCartLineTapped(object? sender, RoutedEventArgs e)
    {
        // Only a Border whose DataContext is a CartLineViewModel is handled, so any other sender
        // is ignored.
        if (sender is not Avalonia.Controls.Border { DataContext: CartLineViewModel line }) return;
        if (DataContext is POSViewModel vm)
            vm.SelectedCartLine = vm.SelectedCartLine == line ? null : line;
    }

    // Row shown for each line of the cart.
    private Control BuildCartLine()
    {
        var border = new Border { Padding = new Thickness(0) };
        border.Classes.Add("cart-line");
        border.BindClass("selected", new Binding("IsSelected"), null!);
        // Bubble routing is included so that taps on the text cells inside the row also reach the
        // Border.
        border.AddHandler(InputElement.TappedEvent, OnCartLineTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Columns 0 to 7 each hold one field and column 8 holds the remove button. The star
        // weights share the width left after the fixed 120 and the Auto column, so the name column
        // gets 2.2 parts to 1.2 for each of the others.
        var grid = new Grid
        {
            Margin = new Thickness(14, 10, 14, 10),
            ColumnDefinitions = new ColumnDefinitions("2.2*,1.2*,1.2*,1.2*,1.2*,120,1.2*,1.2*,Auto")
        };
        border.Child = grid;

        grid.Children.Add(CartText(0, "ProductName", "TextPrimaryBrush", 15, HorizontalAlignment.Stretch));
        grid.Children.Add(CartText(1, "Category", "TextPrimaryBrush", 15, HorizontalAlignment.Stretch));
        grid.Children.Add(CartText(2, "Unit", "TextMutedBrush", 15, HorizontalAlignment.Center));

        var quantityPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(quantityPanel, 3);
        quantityPanel.Children.Add(CartInput("QuantityText", 70));
        var quantityError = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0x00, 0x00))
        };
        // The double negation turns the error's length into a boolean, so the message shows only
        // when QuantityError is non-empty.
        quantityError.Bind(Visual.IsVisibleProperty, new Binding("!!QuantityError.Length"));
        quantityError.Bind(TextBlock.TextProperty, new Binding("QuantityError"));
        quantityPanel.Children.Add(quantityError);
        grid.Children.Add(quantityPanel);

        var costText = CartText(4, "CostPrice", "TextPrimaryBrush", 13, HorizontalAlignment.Center);
        // This replaces the plain binding CartText set and formats the text to two decimals, so
        // 12.5 shows as "12.50".
        costText.Bind(TextBlock.TextProperty, new Binding("CostPrice") { StringFormat = "{0:0.00}" });
        grid.Children.Add(costText);

        var discountInput = CartInput("DiscountText", 70);
        Grid.SetColumn(discountInput, 5);
        grid.Children.Add(discountInput);

        var priceInput = CartInput("PriceText", 90);
        Grid.SetColumn(priceInput, 6);
        priceInput.HorizontalAlignment = HorizontalAlignment.Center;
        priceInput.FontWeight = FontWeight.SemiBold;
        grid.Children.Add(priceInput);

        var totalInput = CartInput("LineTotalText", 90);
        Grid.SetColumn(totalInput, 7);
        totalInput.HorizontalAlignment = HorizontalAlignment.Center;
        totalInput.FontWeight = FontWeight.SemiBold;
        grid.Children.Add(totalInput);

        var removeButton = new Button
        {
            Padding = new Thickness(6, 2, 6, 2),
            Background = Brushes.Transparent,
            Content = "✕"
        };
        Grid.SetColumn(removeButton, 8);
        // The row's DataContext is the line itself, so the command is taken from the enclosing
        // ItemsControl's DataContext.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveLineCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty binding passes the row's own CartLineViewModel as the parameter.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        removeButton.Bind(Button.ForegroundProperty, removeButton.GetResourceObservable("TextMutedBrush"));
        grid.Children.Add(removeButton);

        return border;
    }

    private static TextBlock CartText(int column, string path, string brushKey, double fontSize, HorizontalAlignment alignment)
    {
        var text = new TextBlock { FontSize = fontSize, HorizontalAlignment = alignment };
        Grid.SetColumn(text, column);
        // The foreground is bound to the resource rather than read once, so it follows later
        // changes to that brush.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(brushKey));
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static TextBox CartInput(string path, double width)
    {
        var input = new TextBox
        {
            Width = width,
            Padding = new Thickness(4, 2, 4, 2),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontSize = 15
        };
        // Two-way binding writes the user's edits back into the line's text properties.
        input.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return input;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
