/*
 * Hosts the reset-codes list, taking its view model from the service provider and asking it to
 * load more rows when the user scrolls down to the bottom.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Services;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class ResetCodesView : UserControl
{
    private readonly ResetCodesViewModel _vm;

    public ResetCodesView(IServiceProvider provider)
    {
        var vm = provider.GetRequiredService<ResetCodesViewModel>();
        DataContext = vm;
        _vm = vm;
        InitializeComponent();
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer sv)
            return;

        // A scroll during a load is ignored, so no second load starts.
        if (_vm.Loading)
            return;

        if (e.OffsetDelta.Y <= 0)
            return;
        double currentY = sv.Offset.Y;
        double viewportHeight = sv.Bounds.Height;

        // This is the bottom test with one pixel of slack: an extent of 1000, a viewport of 400
        // and an offset of 599 give 600 <= 600, so it loads.
        if (sv.Extent.Height - viewportHeight <= currentY + 1)
        {
            _vm.LoadAsync();
        }
    }

    private void OnCommandClick(object? sender, RoutedEventArgs e)
    {
        ButtonCommand.Invoke(sender);
    }
}
