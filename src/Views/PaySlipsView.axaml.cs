/*
 * Code-behind for a pay slip list view. It takes its view model and the main window from the
 * service provider, then handles each row's events by calling the view model and reporting the
 * result through the main window's notification manager. Delete, status change, PDF export and
 * print each disable the control that raised the event while the call runs, and re-enable it in
 * finally. The view model calls return an error string that is null on success. That null decides
 * the notification's title, type and lifetime: 5 seconds on success, 6 on error.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SyreLia.Models;
using SyreLia.ViewModels;
using Avalonia.Controls.Notifications;
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Services;

namespace SyreLia.Views;

public partial class PaySlipsView : UserControl
{
    private readonly PaySlipsViewModel _vm;
    private readonly MainWindow _mainWindow;
    
    public PaySlipsView(IServiceProvider provider)
    {
        InitializeComponent();

        _vm = provider.GetRequiredService<PaySlipsViewModel>();
        DataContext = _vm;

        _mainWindow = provider.GetRequiredService<MainWindow>();
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        // While a load is running, further scroll events return here, so scrolling does not start
        // parallel loads.
        if (_vm.Loading) return;

        var offset = sv.Offset.Y;
        var viewport = sv.Bounds.Height;
        var extent = sv.Extent.Height;

        // Loads more when the view is within one pixel of the bottom. For example, with extent
        // 1000, viewport 400 and offset 599.5, the check is 600 <= 600.5, so it loads. The +1
        // allows for fractional offsets.
        if (extent - viewport <= offset + 1)
        {
            // The task is not awaited, so this scroll handler returns at once.
            _ = _vm.LoadAsync();
        }
    }
    private void OnCommandClick(object? sender, RoutedEventArgs e) => ButtonCommand.Invoke(sender!);

    private async void OnPaySlipDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.DataContext is not PaySlipListItemDto slip) return;

        btn.IsEnabled = false;
        try
        {
            var err = await _vm.DeletePaySlipAsync(slip);
            _mainWindow._notificationManager.Show(new Notification
            {
                Title = err is null ? "Sukses" : "Gabim",
                Message = err ?? "Fletëpagesa u fshi me sukses.",
                Type = err is null ? NotificationType.Success : NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(err is null ? 5 : 6)
            });
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    private async void OnStatusChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox combo) return;
        if (combo.DataContext is not PaySlipListItemDto slip) return;
        if (combo.SelectedItem is not Enums.PaySlipStatus newStatus) return;
        if (newStatus == slip.Status) return;

        combo.IsEnabled = false;
        try
        {
            var err = await _vm.UpdateStatusAsync(slip, newStatus);
            // On failure the combo box goes back to the unchanged status, so the screen does not
            // show a status that was never saved.
            if (err is not null)
                combo.SetCurrentValue(ComboBox.SelectedItemProperty, slip.Status);

            _mainWindow._notificationManager.Show(new Notification
            {
                Title = err is null ? "Sukses" : "Gabim",
                Message = err ?? "Statusi u ndryshua me sukses.",
                Type = err is null ? NotificationType.Success : NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(err is null ? 5 : 6)
            });
        }
        finally
        {
            combo.IsEnabled = true;
        }
    }

    private async void OnPaySlipExportClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.DataContext is not PaySlipListItemDto slip) return;
        // Without a top-level window the handler does nothing: the button is not disabled and no
        // notification is shown.
        if (TopLevel.GetTopLevel(this) == null) return;

        btn.IsEnabled = false;
        try
        {
            var (pdfBytes, error) = await _vm.BuildPdfAsync(slip);

            // When no bytes come back, no file is written and only the notification is shown.
            if (pdfBytes is not null)
            {
                var targetDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
                    "SyreLia",
                    "Fletepagesat");

                Directory.CreateDirectory(targetDir);

                // Numbering starts after the count of existing pay slip PDFs, then skips any name
                // already taken. For example, with files 1 and 3 present, the count gives 3, which
                // exists, so the new file is 4.
                var nextIndex = Directory.GetFiles(targetDir, "Fletepagesa-*.pdf").Length + 1;
                while (File.Exists(Path.Combine(targetDir, $"Fletepagesa-{nextIndex}.pdf")))
                    nextIndex++;
                var fileName = $"Fletepagesa-{nextIndex}.pdf";
                var fullPath = Path.Combine(targetDir, fileName);

                await File.WriteAllBytesAsync(fullPath, pdfBytes);
            }

            _mainWindow._notificationManager.Show(new Notification
            {
                Title = error is null ? "Sukses" : "Gabim",
                Message = error ?? "PDF u ruajt me sukses.",
                Type = error is null ? NotificationType.Success : NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(error is null ? 5 : 6)
            });
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    private async void OnPaySlipPrintClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.DataContext is not PaySlipListItemDto slip) return;

        btn.IsEnabled = false;
        try
        {
            var printer = await _mainWindow.PrinterDialog.ShowAsync();
            // Closing the printer dialog without a choice ends the handler with no notification;
            // finally still re-enables the button.
            if (printer == null) return;

            var (pdfBytes, error) = await _vm.BuildPdfAsync(slip);

            // A printing error replaces the build result, so the notification reports the last
            // step that ran.
            if (pdfBytes is not null)
                error = await PrinterService.PrintPdfAsync(printer, pdfBytes);

            _mainWindow._notificationManager.Show(new Notification
            {
                Title = error is null ? "Sukses" : "Gabim",
                Message = error ?? $"Fletëpagesa u dërgua te \"{printer}\".",
                Type = error is null ? NotificationType.Success : NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(error is null ? 5 : 6)
            });
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }
}
