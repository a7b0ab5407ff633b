/*
 * Builds, in code, the visual tree for one stock item: a bordered row whose full-width header
 * button lays out five bound columns, plus a collapsible panel underneath. Every plain binding
 * resolves against the item that is the row's DataContext. The exception is the barcode menu,
 * which reaches the view element named "Root" through the name scope taken from the service
 * provider. Clicking the header runs the item's ToggleSearchCommand. The panel appears only while
 * the item's IsSearchVisible is true, and it lists RecommendedLines through the Build_6 template.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class UnitStockView : UserControl
{
    private partial class XamlClosure_33
    {
        public static object Build_5(IServiceProvider serviceProvider)
        {
            // The name scope is read once and later handed to the "Root" element-name binding. If
            // it is null, that binding gets no scope to search.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Binding to the resource observable, rather than reading the brush once, lets the
            // border colour follow later resource changes.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderBrush1"));

            var rowContent = new StackPanel();
            row.Child = rowContent;

            var header = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0, 0, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 0, 0),
                Padding = new Thickness(16, 10, 16, 10)
            };
            header.Bind(Button.CommandProperty, new Binding("ToggleSearchCommand"));
            rowContent.Children.Add(header);

            var columns = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2.5*,1.5*,1.5*,1.2*,24"),
                ColumnSpacing = 12
            };
            header.Content = columns;

            var name = new TextBlock
            {
                FontSize = 15,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 0);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimaryBrush"));
            columns.Children.Add(name);

            var nameLine2 = new TextBlock
            {
                FontSize = 15,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameLine2, 1);
            nameLine2.Bind(TextBlock.TextProperty, new Binding("NameLine2"));
            nameLine2.Bind(TextBlock.ForegroundProperty, nameLine2.GetResourceObservable("TextMutedBrush"));

            var copyBarcode = new MenuItem { Header = "Kopjo barkodin" };
            // The row's own DataContext is the item, so the command is taken from the DataContext
            // of the element named "Root". WeakReference keeps the binding from holding the scope
            // alive.
            copyBarcode.Bind(MenuItem.CommandProperty, new Binding("DataContext.CopyBarcodeCommand")
            {
                ElementName = "Root",
                NameScope = nameScope is null ? null : new WeakReference<INameScope?>(nameScope)
            });
            // The parameter is the same NameLine2 value shown in column 1, so the command receives
            // exactly the text the user right-clicked.
            copyBarcode.Bind(MenuItem.CommandParameterProperty, new Binding("NameLine2"));
            var menu = new ContextMenu();
            menu.Items.Add(copyBarcode);
            nameLine2.ContextMenu = menu;
            columns.Children.Add(nameLine2);

            var cost = new TextBlock
            {
                FontSize = 15,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(cost, 2);
            cost.Bind(TextBlock.TextProperty, new Binding("CostDisplay"));
            cost.Bind(TextBlock.ForegroundProperty, cost.GetResourceObservable("TextMutedBrush"));
            columns.Children.Add(cost);

            var sales = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(sales, 3);
            sales.Bind(TextBlock.TextProperty, new Binding("SalesDisplay"));
            sales.Bind(TextBlock.ForegroundProperty, sales.GetResourceObservable("GoldBrush"));
            columns.Children.Add(sales);

            var stock = new TextBlock
            {
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The stock figure sits in the fixed 24 px column and is centred there.
            Grid.SetColumn(stock, 4);
            stock.Bind(TextBlock.TextProperty, new Binding("StockDisplay"));
            stock.Bind(TextBlock.ForegroundProperty, stock.GetResourceObservable("TextMutedBrush"));
            columns.Children.Add(stock);

            var searchPanel = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 6, 16, 6)
            };
            // The header command and this visibility both bind to the item, so each row expands on
            // its own state.
            searchPanel.Bind(Visual.IsVisibleProperty, new Binding("IsSearchVisible"));
            searchPanel.Bind(Border.BackgroundProperty, searchPanel.GetResourceObservable("PanelAltBrush"));
            searchPanel.Bind(Border.BorderBrushProperty, searchPanel.GetResourceObservable("BorderBrush1"));
            rowContent.Children.Add(searchPanel);

            var searchContent = new StackPanel { Spacing = 6 };
            searchPanel.Child = searchContent;

            var recommended = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<UnitStockLine>((_, _) => (Control)Build_6(serviceProvider))
            };
            recommended.Bind(ItemsControl.ItemsSourceProperty, new Binding("RecommendedLines"));
            searchContent.Children.Add(recommended);

            var addButton = new Button
            {
                Content = "Shto",
                FontSize = 14
            };
            addButton.Bind(Button.CommandProperty, new Binding("ToggleAddForm"));
            searchContent.Children.Add(addButton);

            // The outer border is the template root that the items control places for each item.
            return row;
        }
    }
}
