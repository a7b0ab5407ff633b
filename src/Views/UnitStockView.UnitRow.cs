/*
 * Builds one row of a unit stock list as a five-column grid whose controls all bind to the row's
 * inherited DataContext. The IsNew flag switches the row between two modes: existing rows show a
 * read-only unit name, while new rows show a unit picker and a remove button. Every row shows a
 * quantity box.
 */
#pragma warning disable CA2000, CS0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SyreLia.Views
{
    public partial class UnitStockView : UserControl
    {
        private static Control BuildUnitRow()
        {
            // The name or picker spans the first three star columns (5.5 stars), the quantity
            // takes 1.2 stars, and the remove button gets a fixed 24-pixel column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(2.5, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.5, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.5, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(24.0, GridUnitType.Pixel))
                },
                ColumnSpacing = 12.0,
                Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
            };

            var unitName = new TextBlock
            {
                Margin = new Thickness(24.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 15.0,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(unitName, 0);
            // The unit name spans the same three cells as the picker. Only one of the two is
            // visible at a time, chosen by IsNew.
            Grid.SetColumnSpan(unitName, 3);
            unitName.Bind(Visual.IsVisibleProperty, new Binding("!IsNew"));
            unitName.Bind(TextBlock.TextProperty, new Binding("UnitName"));
            // Using the resource observable lets the brush follow theme resource changes instead
            // of being read once.
            unitName.Bind(TextBlock.ForegroundProperty, unitName.GetResourceObservable("TextPrimaryBrush"));
            grid.Children.Add(unitName);

            var unitPicker = new ComboBox
            {
                Margin = new Thickness(24.0, 0.0, 0.0, 0.0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontSize = 15.0,
                PlaceholderText = "Zgjidh njësinë"
            };
            Grid.SetColumn(unitPicker, 0);
            Grid.SetColumnSpan(unitPicker, 3);
            unitPicker.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
            unitPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableUnits"));
            unitPicker.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedUnit"));
            grid.Children.Add(unitPicker);

            var quantity = new TextBox
            {
                FontSize = 15.0,
                HorizontalContentAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(quantity, 3);
            // The "invalid" class is added while IsQuantityValid is false, so styles can flag the
            // box. The text binding stays active either way.
            quantity.BindClass("invalid", new Binding("!IsQuantityValid"), null!);
            quantity.Bind(TextBox.TextProperty, new Binding("QuantityText"));
            grid.Children.Add(quantity);

            var remove = new Button
            {
                Content = "✕",
                Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0)
            };
            Grid.SetColumn(remove, 4);
            // Only new rows can be removed. Existing rows leave the fixed column empty.
            remove.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
            remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            grid.Children.Add(remove);

            // No DataContext is set here, so every binding resolves against the item the row is
            // shown for.
            return grid;
        }
    }
}
