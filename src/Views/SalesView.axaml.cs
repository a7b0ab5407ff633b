/*
 * Resolves its view model from the service provider and uses it as the data context. As the body
 * scrolls, it keeps the header's horizontal offset in line with the body and asks the view model
 * for more rows near the bottom.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Services;
using SyreLia.ViewModels;
using System;

namespace SyreLia.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Distance from the bottom, in scroll units, at or below which another load starts.
    /// </summary>
    private const double LoadThreshold = 48;

    private readonly SalesViewModel _vm;

    public SalesView(IServiceProvider provider)
    {
        InitializeComponent();

        var vm = provider.GetRequiredService<SalesViewModel>();
        _vm = vm;
        DataContext = vm;
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer body)
            return;

        if (HeaderScrollViewer is not null)
            HeaderScrollViewer.Offset = new Vector(body.Offset.X, HeaderScrollViewer.Offset.Y);

        // Only the header sync runs while a load is in flight, so loads do not overlap.
        if (_vm.Loading)
            return;

        var y = body.Offset.Y;
        var viewportH = body.Bounds.Height;

        // Example: extent 1000, viewport 400, offset 560 leaves 40 ≤ 48, so a load starts without
        // awaiting its task.
        if (body.Extent.Height - viewportH - y <= LoadThreshold)
            _ = _vm.LoadAsync();
    }

    private void OnCommandClick(object? sender, RoutedEventArgs e)
    {
        ButtonCommand.Invoke(sender);
    }
}
