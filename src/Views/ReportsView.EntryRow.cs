/*
 * Builds one row of a report table in code: a Border with a bottom rule wraps a nine-column Grid
 * whose cells bind to properties of the row's data context. Build_2 assembles the container and
 * the paid checkbox, and hands each text cell to CreateCell, which sets the column, a themed
 * foreground brush, the binding path, an optional string format and optional ellipsis trimming.
 * Brushes are looked up as dynamic resources, so a theme change restyles rows that already exist.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace SyreLia.Views
{
    public partial class ReportsView : UserControl
    {
        private partial class XamlClosure_23
        {
            public static object Build_2(IServiceProvider serviceProvider)
            {
                var border = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush1"));

                var grid = new Grid
                {
                    Margin = new Thickness(14, 10, 14, 10),
                    ColumnDefinitions = new ColumnDefinitions("1.5*,0.8*,4*,1.5*,1.5*,1.2*,1.4*,1.2*,1.2*")
                };
                border.Child = grid;

                grid.Children.Add(CreateCell(0, "TextPrimaryBrush", "Date", "{0:dd/MM/yyyy HH:mm}", false));
                grid.Children.Add(CreateCell(1, "TextPrimaryBrush", "Number", null, false));

                var description = CreateCell(2, "TextPrimaryBrush", "Description", null, true);
                // The Description cell is trimmed with an ellipsis, so the tooltip is where the
                // full text can be read.
                description.Bind(ToolTip.TipProperty, new Binding("Description"));
                grid.Children.Add(description);

                grid.Children.Add(CreateCell(3, "TextPrimaryBrush", "Category", null, true));
                grid.Children.Add(CreateCell(4, "TextPrimaryBrush", "Client", null, true));
                grid.Children.Add(CreateCell(5, "TextPrimaryBrush", "Quantity", null, false));

                // Disabled, unfocusable and not hit-testable, so it only displays IsPaid; the
                // OneWay binding below never writes back.
                var checkBox = new CheckBox
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Focusable = false,
                    IsEnabled = false,
                    IsHitTestVisible = false
                };
                Grid.SetColumn(checkBox, 6);
                checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsPaid") { Mode = BindingMode.OneWay });
                grid.Children.Add(checkBox);

                // The "0.00" format always shows two decimals, so 12.5 appears as 12.50.
                var cost = CreateCell(7, "TextMutedBrush", "Cost", "{0:0.00}", false);
                cost.HorizontalAlignment = HorizontalAlignment.Center;
                grid.Children.Add(cost);

                // The alignment and weight set after CreateCell override its defaults for this
                // cell only.
                var profit = CreateCell(8, "GoldBrush", "Profit", "{0:0.00}", false);
                profit.HorizontalAlignment = HorizontalAlignment.Center;
                profit.FontWeight = FontWeight.SemiBold;
                grid.Children.Add(profit);

                return border;
            }

            private static TextBlock CreateCell(int column, string brushKey, string path, string? format, bool trim)
            {
                var textBlock = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 16
                };
                Grid.SetColumn(textBlock, column);
                textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(brushKey));

                var binding = new Binding(path);
                // With no format, the bound value uses the binding's default text conversion.
                if (format != null)
                    binding.StringFormat = format;
                textBlock.Bind(TextBlock.TextProperty, binding);

                if (trim)
                    textBlock.TextTrimming = TextTrimming.CharacterEllipsis;

                return textBlock;
            }
        }
    }
}
