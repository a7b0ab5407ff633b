using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SyreLia.Views
{
    public partial class UnitStockView : UserControl
    {
        private partial class XamlClosure_33
        {
            public static object Build_1(IServiceProvider serviceProvider)
            {
                var root = GetRoot(serviceProvider);

                var button = new Button
                {
                    Padding = new Thickness(12d, 8d, 12d, 8d),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    BorderThickness = new Thickness(0d),
                    CornerRadius = new CornerRadius(0d)
                };
                if (root != null)
                    button.Click += root.OnSearchItemClick;

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 12d
                };
                button.Content = grid;

                var details = new StackPanel { Spacing = 2d };
                grid.Children.Add(details);

                var title = new TextBlock
                {
                    FontSize = 15d,
                    TextWrapping = TextWrapping.Wrap
                };
                BindBrush(title, "TextPrimaryBrush");
                title.Bind(TextBlock.TextProperty, new Binding("Name"));
                details.Children.Add(title);

                var codes = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 16d
                };
                details.Children.Add(codes);

                var code = new TextBlock { FontSize = 13.5d };
                BindBrush(code, "TextMutedBrush");
                code.Bind(TextBlock.TextProperty, new Binding("Code") { StringFormat = "Kodi: {0}" });
                codes.Children.Add(code);

                var barcode = new TextBlock { FontSize = 13.5d };
                BindBrush(barcode, "TextMutedBrush");
                barcode.Bind(TextBlock.TextProperty, new Binding("Barcode") { StringFormat = "Barkodi: {0}" });
                codes.Children.Add(barcode);

                var stock = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 15d,
                    FontWeight = FontWeight.SemiBold
                };
                Grid.SetColumn(stock, 1);
                BindBrush(stock, "GoldBrush");
                stock.Bind(TextBlock.TextProperty, new Binding("StockText"));
                grid.Children.Add(stock);

                return button;
            }

            public static object Build_2(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                textBlock.FontSize = 15d;
                BindBrush(textBlock, "TextPrimaryBrush");
                return textBlock;
            }

            public static object Build_3(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                textBlock.FontSize = 15d;
                BindBrush(textBlock, "TextPrimaryBrush");
                return textBlock;
            }

            public static object Build_4(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                textBlock.FontSize = 15d;
                textBlock.TextWrapping = TextWrapping.Wrap;
                BindBrush(textBlock, "TextMutedBrush");
                return textBlock;
            }

            private static UnitStockView GetRoot(IServiceProvider serviceProvider)
            {
                var rootProvider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
                return rootProvider?.RootObject as UnitStockView;
            }

            private static void BindBrush(TextBlock textBlock, string resourceKey)
            {
                textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(resourceKey));
            }
        }
    }
}
