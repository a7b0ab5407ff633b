/*
 * Builds the reports screen in code: a row of filter controls, an error line, a sold-items or
 * bills list in the same grid row, and a totals bar. Every value comes from bindings to
 * data-context paths. The two visibility bindings on ShowItems and ShowBills decide which list
 * fills row 2. The employee and unit combo boxes are kept in fields and also registered by name in
 * the view's name scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Assigned only inside InitializeComponent, so it stays null until that method has run.
    /// </summary>
    private ComboBox EmployeeComboBox = null!;
    private ComboBox UnitComboBox = null!;

    /// <summary>
    /// The local helpers bind brushes through resource observables, so colours follow later
    /// resource changes. The name scope is attached and completed only after both combo boxes are
    /// registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        void BindResource(Control control, AvaloniaProperty property, string key) =>
            control.Bind(property, control.GetResourceObservable(key));

        TextBlock MutedText(string text)
        {
            var textBlock = new TextBlock { Text = text };
            BindResource(textBlock, TextBlock.ForegroundProperty, "TextMutedBrush");
            return textBlock;
        }

        TextBlock HeaderText(string text, int column, bool centered = false)
        {
            var textBlock = MutedText(text);
            Grid.SetColumn(textBlock, column);
            textBlock.FontSize = 15;
            if (centered)
                textBlock.HorizontalAlignment = HorizontalAlignment.Center;
            return textBlock;
        }

        TextBlock TotalText(string path, string format, string brushKey)
        {
            var textBlock = new TextBlock { FontSize = 16 };
            BindResource(textBlock, TextBlock.ForegroundProperty, brushKey);
            textBlock.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
            return textBlock;
        }

        Border PanelBorder(double cornerRadius)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                CornerRadius = new CornerRadius(cornerRadius)
            };
            BindResource(border, Border.BackgroundProperty, "PanelBrush");
            BindResource(border, Border.BorderBrushProperty, "BorderBrush1");
            return border;
        }

        Border HeaderBorder(Grid header)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = header
            };
            Grid.SetRow(border, 0);
            BindResource(border, Border.BorderBrushProperty, "BorderBrush1");
            return border;
        }

        DatePicker DateFilter(string path)
        {
            var datePicker = new DatePicker
            {
                Width = 150,
                DayFormat = "dd",
                MonthFormat = "MM",
                YearFormat = "yyyy"
            };
            datePicker.Bind(DatePicker.SelectedDateProperty, new Binding(path));
            return datePicker;
        }

        ComboBox FilterComboBox(double width, string itemsPath, string placeholder, string selectedPath)
        {
            var comboBox = new ComboBox { Width = width, PlaceholderText = placeholder };
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
            return comboBox;
        }

        CheckBox FilterCheckBox(string content, string path)
        {
            var checkBox = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Content = content
            };
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(path));
            return checkBox;
        }

        Button CommandButton(string content, string commandPath)
        {
            var button = new Button { Content = content };
            button.Click += OnCommandClick;
            button.Bind(Control.TagProperty, new Binding(commandPath));
            return button;
        }

        StackPanel ListWithEmptyText(string itemsPath, IDataTemplate itemTemplate, string emptyText)
        {
            var itemsControl = new ItemsControl { ItemTemplate = itemTemplate };
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));

            var empty = MutedText(emptyText);
            empty.Margin = new Thickness(0, 36, 0, 36);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Bind(Visual.IsVisibleProperty, new Binding("!" + itemsPath + ".Count"));

            var stackPanel = new StackPanel();
            stackPanel.Children.Add(itemsControl);
            stackPanel.Children.Add(empty);
            return stackPanel;
        }

        FontSize = 19;

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 16
        };
        Content = root;

        // Filters
        var filters = new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8,
            Orientation = Orientation.Horizontal
        };
        Grid.SetRow(filters, 0);

        var fromLabel = MutedText("Nga:");
        fromLabel.VerticalAlignment = VerticalAlignment.Center;
        filters.Children.Add(fromLabel);
        filters.Children.Add(DateFilter("FromDate"));

        var toLabel = MutedText("Deri:");
        toLabel.VerticalAlignment = VerticalAlignment.Center;
        filters.Children.Add(toLabel);
        filters.Children.Add(DateFilter("ToDate"));

        filters.Children.Add(FilterComboBox(170, "PaymentMethods", "Pagesa", "SelectedPaymentMethod"));

        var employeeComboBox = FilterComboBox(190, "Employees", "Punonjësi", "SelectedEmployee");
        employeeComboBox.Name = "EmployeeComboBox";
        nameScope.Register("EmployeeComboBox", employeeComboBox);
        EmployeeComboBox = employeeComboBox;
        filters.Children.Add(employeeComboBox);

        var unitComboBox = FilterComboBox(190, "Units", "Njësia", "SelectedUnit");
        unitComboBox.Name = "UnitComboBox";
        nameScope.Register("UnitComboBox", unitComboBox);
        UnitComboBox = unitComboBox;
        filters.Children.Add(unitComboBox);

        filters.Children.Add(FilterCheckBox("Vetëm me zbritje", "OnlyDiscounted"));
        filters.Children.Add(FilterCheckBox("Shfaq artikujt", "ShowItems"));

        var generateButton = CommandButton("Gjenero", "GenerateCommand");
        generateButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        filters.Children.Add(generateButton);
        filters.Children.Add(CommandButton("Pastro", "ClearCommand"));

        root.Children.Add(filters);

        // Error message
        var errorText = new TextBlock
        {
            FontSize = 15,
            Foreground = new ImmutableSolidColorBrush(0xFFCD5C5C)
        };
        Grid.SetRow(errorText, 1);
        errorText.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        root.Children.Add(errorText);

        // Sold items
        var itemsScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(itemsScroll, 2);
        itemsScroll.Bind(Visual.IsVisibleProperty, new Binding("ShowItems"));

        var itemsPanel = PanelBorder(14);
        itemsPanel.MinWidth = 1200;
        itemsScroll.Content = itemsPanel;

        var itemsGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        itemsPanel.Child = itemsGrid;

        var itemsHeader = new Grid
        {
            Margin = new Thickness(14, 10),
            ColumnDefinitions = new ColumnDefinitions("160,100,160,180,180,100,120,120,140,180,180,130")
        };
        itemsHeader.Children.Add(HeaderText("Data", 0));
        itemsHeader.Children.Add(HeaderText("Fatura", 1));
        itemsHeader.Children.Add(HeaderText("Kodi", 2));
        itemsHeader.Children.Add(HeaderText("Emri", 3));
        itemsHeader.Children.Add(HeaderText("Barkodi", 4));
        itemsHeader.Children.Add(HeaderText("Sasia", 5));
        itemsHeader.Children.Add(HeaderText("Çmimi", 6));
        itemsHeader.Children.Add(HeaderText("Zbritja %", 7));
        itemsHeader.Children.Add(HeaderText("Pagesa", 8));
        itemsHeader.Children.Add(HeaderText("Punonjësi", 9));
        itemsHeader.Children.Add(HeaderText("Njësia", 10));
        itemsHeader.Children.Add(HeaderText("Totali", 11));
        itemsGrid.Children.Add(HeaderBorder(itemsHeader));

        var itemsListScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = ListWithEmptyText(
                "Rows",
                new FuncDataTemplate<SalesReportRowDto>((_, _) => BuildSalesRowTemplate()),
                "Nuk u gjetën shitje.")
        };
        Grid.SetRow(itemsListScroll, 1);
        itemsGrid.Children.Add(itemsListScroll);

        root.Children.Add(itemsScroll);

        // Bills
        var billsPanel = PanelBorder(10);
        Grid.SetRow(billsPanel, 2);
        billsPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowBills"));

        var billsGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        billsPanel.Child = billsGrid;

        var billsHeader = new Grid
        {
            Margin = new Thickness(14, 10),
            ColumnDefinitions = new ColumnDefinitions("1.5*,0.8*,4*,1.5*,1.5*,1.2*,1.4*,1.2*,1.2*")
        };
        billsHeader.Children.Add(HeaderText("Data", 0));
        billsHeader.Children.Add(HeaderText("Fatura", 1));
        billsHeader.Children.Add(HeaderText("Klienti", 2));
        billsHeader.Children.Add(HeaderText("Punonjësi", 3));
        billsHeader.Children.Add(HeaderText("Njësia", 4));
        billsHeader.Children.Add(HeaderText("Pagesa", 5));
        billsHeader.Children.Add(HeaderText("Exportuar ne Excel", 6, true));
        billsHeader.Children.Add(HeaderText("Zbritja", 7, true));
        billsHeader.Children.Add(HeaderText("Vlera", 8, true));
        billsGrid.Children.Add(HeaderBorder(billsHeader));

        var billsListScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = ListWithEmptyText(
                "Bills",
                new FuncDataTemplate<SalesReportBillDto>((_, _) => BuildBillTemplate()),
                "Nuk u gjetën fatura.")
        };
        Grid.SetRow(billsListScroll, 1);
        billsGrid.Children.Add(billsListScroll);

        root.Children.Add(billsPanel);

        // Totals
        var totalsBorder = new Border
        {
            Padding = new Thickness(14, 10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14)
        };
        Grid.SetRow(totalsBorder, 3);
        BindResource(totalsBorder, Border.BackgroundProperty, "PanelBrush");
        BindResource(totalsBorder, Border.BorderBrushProperty, "BorderBrush1");

        var totals = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal,
            Spacing = 32
        };
        totals.Children.Add(TotalText("BillCount", "Fatura: {0}", "TextMutedBrush"));
        totals.Children.Add(TotalText("GrossTotal", "Bruto: {0:0.00}", "TextMutedBrush"));
        totals.Children.Add(TotalText("DiscountTotal", "Zbritje: {0:0.00}", "TextMutedBrush"));
        var netText = TotalText("NetTotal", "Neto: {0:0.00}", "GoldBrush");
        netText.FontWeight = FontWeight.SemiBold;
        totals.Children.Add(netText);
        totalsBorder.Child = totals;

        root.Children.Add(totalsBorder);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Shared by both row templates. It turns the PaymentType enum into display text through
    /// LabelService.GetPaymentType.
    /// </summary>
    private static readonly IValueConverter PaymentTypeText =
        new FuncValueConverter<PaymentType, string>(LabelService.GetPaymentType);

    /// <summary>One row of the sold items list (SalesReportRowDto), in the columns of its header.</summary>
    private static Control BuildSalesRowTemplate()
    {
        // These column widths must match the itemsHeader column string exactly, or the cells drift
        // away from their headings.
        var grid = new Grid
        {
            Margin = new Thickness(14, 10),
            ColumnDefinitions = new ColumnDefinitions("160,100,160,180,180,100,120,120,140,180,180,130")
        };
        // The format shows the date with a 24-hour time, so 3 pm prints as 15:00.
        grid.Children.Add(CellText("CreatedAtLocal", 0, "{0:dd/MM/yyyy HH:mm}"));
        grid.Children.Add(CellText("BillId", 1));
        grid.Children.Add(CellText("ProductCode", 2));
        grid.Children.Add(CellText("ProductName", 3));
        grid.Children.Add(CellText("ProductBarCode", 4));
        // Up to three decimals are shown and trailing zeros are dropped, so 2.5 prints as "2.5"
        // and 3 prints as "3".
        grid.Children.Add(CellText("Quantity", 5, "{0:0.###}"));
        grid.Children.Add(CellText("UnitPrice", 6, "{0:0.00}"));
        grid.Children.Add(CellText("DiscountPercent", 7, "{0:0.##}"));
        grid.Children.Add(CellText("PaymentType", 8, converter: PaymentTypeText));
        grid.Children.Add(CellText("EmployeeName", 9));
        grid.Children.Add(CellText("UnitName", 10));
        grid.Children.Add(CellText("Total", 11, "{0:0.00}", brushKey: "GoldBrush"));
        return RowBorder(grid);
    }

    /// <summary>One row of the bills list (SalesReportBillDto), in the columns of its header.</summary>
    private static Control BuildBillTemplate()
    {
        // These star widths must match billsHeader. They sum to 14.3, so the client column gets
        // 4/14.3, about 28% of the width.
        var grid = new Grid
        {
            Margin = new Thickness(14, 10),
            ColumnDefinitions = new ColumnDefinitions("1.5*,0.8*,4*,1.5*,1.5*,1.2*,1.4*,1.2*,1.2*")
        };
        grid.Children.Add(CellText("CreatedAtLocal", 0, "{0:dd/MM/yyyy HH:mm}"));
        grid.Children.Add(CellText("BillId", 1));
        grid.Children.Add(CellText("ClientName", 2));
        grid.Children.Add(CellText("EmployeeName", 3));
        grid.Children.Add(CellText("UnitName", 4));
        grid.Children.Add(CellText("PaymentType", 5, converter: PaymentTypeText));

        // The check box is for display only. It is disabled, and its one-way binding never writes
        // back to the bill.
        var exported = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            IsEnabled = false
        };
        Grid.SetColumn(exported, 6);
        exported.Bind(ToggleButton.IsCheckedProperty, new Binding("ExportedToSpreadSheet") { Mode = BindingMode.OneWay });
        grid.Children.Add(exported);

        grid.Children.Add(CellText("DiscountAmount", 7, "{0:0.00}", centered: true));
        grid.Children.Add(CellText("Total", 8, "{0:0.00}", centered: true, brushKey: "GoldBrush"));
        return RowBorder(grid);
    }

    /// <summary>
    /// Both format and converter are optional. With neither, the bound value's default text is
    /// shown.
    /// </summary>
    private static TextBlock CellText(string path, int column, string? format = null,
        IValueConverter? converter = null, bool centered = false, string brushKey = "TextPrimaryBrush")
    {
        var textBlock = new TextBlock
        {
            FontSize = 15.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (centered)
            textBlock.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(textBlock, column);
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(brushKey));
        textBlock.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format, Converter = converter });
        return textBlock;
    }

    private static Border RowBorder(Grid row)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = row
        };
        // The bottom-only border draws one divider line under each row.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush1"));
        return border;
    }
}
