/*
 * Draws the analytics view model's revenue, unit, top product, payment type and heatmap data as
 * ScottPlot charts. The constructor takes the view model from the service provider, uses it as
 * DataContext, subscribes to its PropertyChanged and draws every chart once; the handler then
 * redraws only the chart whose property changed. Each Plot method resets its control, adds series
 * only when there is data, and refreshes; the three bar charts share PlotBars.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using ScottPlot.Avalonia;
using ScottPlot.TickGenerators;
using SyreLia.Enums;
using SyreLia.Services;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class AnalyticsView : UserControl
{
    /// <summary>
    /// Heatmap row labels; row 0 of HeatmapDto.Values is taken as Monday.
    /// </summary>
    static readonly string[] WeekDays = ["Hënë", "Martë", "Mërkurë", "Enjte", "Premte", "Shtunë", "Diel"];

    private readonly AnalyticsViewModel _vm;

    public AnalyticsView(IServiceProvider provider)
    {
        var vm = provider.GetRequiredService<AnalyticsViewModel>();
        DataContext = vm;
        _vm = vm;
        // Named chart controls such as RevenuePlot are assigned here, so this must run before any
        // Plot method.
        InitializeComponent();

        // Charts can't be bound, so each one is redrawn when its data property changes.
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        // The view model starts loading in its own constructor, so data may be set before the
        // subscription above and would never raise PropertyChanged here; null data still gives
        // titled, empty charts.
        PlotRevenue();
        PlotUnits();
        PlotTopProducts();
        PlotPaymentTypes();
        PlotHeatmap();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other properties, such as Loading, Error and the unit texts, need no redraw and fall
        // through.
        switch (e.PropertyName)
        {
            case nameof(AnalyticsViewModel.Revenue):
                PlotRevenue();
                break;
            case nameof(AnalyticsViewModel.Units):
                PlotUnits();
                break;
            case nameof(AnalyticsViewModel.TopProducts):
                PlotTopProducts();
                break;
            case nameof(AnalyticsViewModel.PaymentTypes):
                PlotPaymentTypes();
                break;
            case nameof(AnalyticsViewModel.Heatmap):
                PlotHeatmap();
                break;
        }
    }

    private void PlotRevenue()
    {
        // Reset starts from a new Plot, so nothing from the previous data remains.
        RevenuePlot.Reset();
        var plot = RevenuePlot.Plot;
        plot.Title("Të ardhurat");

        // A null Revenue or null Points gives an empty list, so only the title is drawn.
        var points = _vm.Revenue?.Points ?? [];
        if (points.Count > 0)
        {
            // Both series share these bucket times as x values, which DateTimeTicksBottom labels
            // as dates; decimal amounts are cast to double for ScottPlot.
            var buckets = points.Select(p => p.Bucket).ToArray();
            var cash = plot.Add.Scatter(buckets, points.Select(p => (double)p.CashAmount).ToArray());
            cash.LegendText = LabelService.GetPaymentType(PaymentType.Cash);
            var card = plot.Add.Scatter(buckets, points.Select(p => (double)p.CardAmount).ToArray());
            card.LegendText = LabelService.GetPaymentType(PaymentType.Card);
            plot.Axes.DateTimeTicksBottom();
            plot.ShowLegend();
        }

        RevenuePlot.Refresh();
    }

    private void PlotUnits()
    {
        var units = _vm.Units?.Units ?? [];
        PlotBars(UnitsPlot, "Njësitë sipas shitjeve",
            units.Select(u => u.Name).ToArray(),
            units.Select(u => (double)u.Total).ToArray());
    }

    private void PlotTopProducts()
    {
        var products = _vm.TopProducts?.Products ?? [];
        PlotBars(TopProductsPlot, "Artikujt më të shitur",
            products.Select(p => p.Name).ToArray(),
            products.Select(p => p.Total).ToArray());
    }

    private void PlotPaymentTypes()
    {
        var types = _vm.PaymentTypes?.PaymentTypes ?? [];
        PlotBars(PaymentTypesPlot, "Shitjet sipas mënyrës së pagesës",
            types.Select(t => LabelService.GetPaymentType(t.PaymentType)).ToArray(),
            types.Select(t => (double)t.Total).ToArray());
    }

    private static void PlotBars(AvaPlot avaPlot, string title, string[] labels, double[] values)
    {
        avaPlot.Reset();
        var plot = avaPlot.Plot;
        plot.Title(title);

        if (values.Length > 0)
        {
            // Bars sit at x 0, 1, 2 and so on; with three values the manual ticks put labels[0],
            // labels[1] and labels[2] under them.
            double[] positions = Enumerable.Range(0, values.Length).Select(i => (double)i).ToArray();
            plot.Add.Bars(positions, values);
            plot.Axes.Bottom.TickGenerator = new NumericManual(positions, labels);
            // No bottom margin, so the bars rise straight from the axis.
            plot.Axes.Margins(bottom: 0);
        }

        avaPlot.Refresh();
    }

    private void PlotHeatmap()
    {
        HeatmapPlot.Reset();
        var plot = HeatmapPlot.Plot;
        plot.Title("Shitjet sipas ditës dhe orës");

        var dto = _vm.Heatmap;
        var rows = dto?.Values ?? [];
        // Rows may differ in length; missing cells are NaN and drawn empty.
        int cols = rows.Length == 0 ? 0 : rows.Max(r => r?.Length ?? 0);
        if (dto is not null && cols > 0)
        {
            // Example: rows of lengths 3 and 2 give a 2 by 3 grid with data[1, 2] set to NaN; a
            // null row is all NaN.
            var data = new double[rows.Length, cols];
            for (int i = 0; i < rows.Length; i++)
                for (int j = 0; j < cols; j++)
                    data[i, j] = rows[i] is { } row && j < row.Length ? row[j] : double.NaN;

            var heatmap = plot.Add.Heatmap(data);
            // The color bar shows which value each color stands for.
            plot.Add.ColorBar(heatmap);

            // Column j is hour StartHour + j. ScottPlot draws row 0 at the top, so row i sits at
            // y = rows - 1 - i.
            plot.Axes.Bottom.TickGenerator = new NumericManual(
                Enumerable.Range(0, cols).Select(j => (double)j).ToArray(),
                Enumerable.Range(0, cols).Select(j => $"{dto.StartHour + j}:00").ToArray());
            // With StartHour 8 and 13 columns the bottom labels run 8:00 to 20:00; with seven rows
            // Monday (i = 0) gets y 6 and Sunday y 0, and rows past the seventh are labeled by
            // their 1-based number.
            plot.Axes.Left.TickGenerator = new NumericManual(
                Enumerable.Range(0, rows.Length).Select(i => (double)(rows.Length - 1 - i)).ToArray(),
                Enumerable.Range(0, rows.Length).Select(i => i < WeekDays.Length ? WeekDays[i] : $"{i + 1}").ToArray());
        }

        HeatmapPlot.Refresh();
    }

    private void OnCommandClick(object? sender, RoutedEventArgs e)
    {
        ButtonCommand.Invoke(sender);
    }
}
