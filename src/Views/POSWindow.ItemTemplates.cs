/*
 * Builds in code the visual trees that show product entries in the point-of-sale window: a
 * clickable row for search results and a plain name text. Both read their values through bindings
 * on Name, Quantity, Barcode and Price, so they display whatever object becomes their data
 * context. Clicks on the search row go to OnSearchItemClick. Colours come from resource
 * observables, so they follow theme resource changes.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Models;
using SyreLia.Services;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace SyreLia.Views;

public partial class POSWindow : Window, IDialogHost
{
    private Control BuildSearchItem()
    {
        // Transparent background, zero border and square corners make the button look like a flat
        // list row while it still handles clicks.
        var button = new Button
        {
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0)
        };
        // Registering for both direct and bubbling routes lets OnSearchItemClick receive the Click
        // the button raises itself.
        button.AddHandler(Button.ClickEvent, OnSearchItemClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The star column gives the details all width the Auto price column leaves, so a long name
        // is trimmed instead of pushing the price out.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        button.Content = grid;

        var details = new StackPanel();
        grid.Children.Add(details);

        var name = new TextBlock { FontSize = 13 };
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimaryBrush"));
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Trimming only takes effect because the star column bounds the name's width.
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        details.Children.Add(name);

        var quantityRow = new StackPanel { Orientation = Orientation.Horizontal };
        details.Children.Add(quantityRow);

        var quantityLabel = new TextBlock { FontSize = 13.5 };
        quantityLabel.Bind(TextBlock.ForegroundProperty, quantityLabel.GetResourceObservable("TextMutedBrush"));
        quantityLabel.Text = "Sasia: ";
        quantityRow.Children.Add(quantityLabel);

        var quantity = new TextBlock { FontSize = 13.5 };
        quantity.Bind(TextBlock.ForegroundProperty, quantity.GetResourceObservable("TextMutedBrush"));
        quantity.Bind(TextBlock.TextProperty, new Binding("Quantity"));
        quantityRow.Children.Add(quantity);

        var code = new TextBlock { FontSize = 13.5 };
        code.Bind(TextBlock.ForegroundProperty, code.GetResourceObservable("TextMutedBrush"));
        code.Bind(TextBlock.TextProperty, new Binding("Barcode"));
        details.Children.Add(code);

        var pricePanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(pricePanel, 1);
        grid.Children.Add(pricePanel);

        var price = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        };
        price.Bind(TextBlock.ForegroundProperty, price.GetResourceObservable("GoldBrush"));
        // A Price of 3.5 is shown as "3.50 €".
        price.Bind(TextBlock.TextProperty, new Binding("Price") { StringFormat = "{0:0.00} €" });
        pricePanel.Children.Add(price);

        return button;
    }

    /// <summary>
    /// Shows only the bound Name, with no styling or click handling.
    /// </summary>
    private static Control BuildItemText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }
}
