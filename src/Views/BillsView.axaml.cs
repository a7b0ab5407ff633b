/*
 * Code-behind for a bills list view. It resolves its view model and the main window from the
 * service provider, loads more bills when the list reaches its bottom, and handles the actions on
 * each row. A row's checkbox sends a PATCH that sets the bill's exported flag. The export button
 * fetches the bill's lines and passes them to SpreadSheetExporter, and the delete button hands off
 * to BillActions. Row handlers find their bill through the sender's DataContext and choose manager
 * or ordinary endpoints from _vm.IsManager. They call the server through
 * _vm.Session.FetchWithAuthAsync and report results through the main window's notification
 * manager.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using System;
using System.Linq;
using System.Net.Http.Json;

namespace SyreLia.Views;

public partial class BillsView : UserControl
{
    /// <summary>
    /// The view model is the DataContext for bindings and is also where the handlers get the
    /// session, the manager flag and the bill collection.
    /// </summary>
    private readonly BillsViewModel _vm;
    /// <summary>
    /// The main window comes from the same provider and is used for its notification manager and
    /// confirm dialog overlay.
    /// </summary>
    private readonly MainWindow _mainWindow;
    public BillsView(IServiceProvider provider)
    {
        InitializeComponent();
        var vm = provider.GetRequiredService<BillsViewModel>();
        // DataContext is set to the resolved view model, so the XAML bindings and the handlers act
        // on the same instance.
        DataContext = vm;
        _vm = vm;
        _mainWindow = provider.GetRequiredService<MainWindow>();
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroll)
            return;
        // While a load is in progress, scroll events do not start a second load.
        if (_vm.Loading)
            return;
        double offset = scroll.Offset.Y;
        double viewport = scroll.Bounds.Height;
        double extent = scroll.Extent.Height;
        // This fires when the scroll offset is within one pixel of its maximum. For example, with
        // extent 1000 and viewport 400 the maximum is 600, so an offset of 599 or more starts the
        // next load.
        if (extent - viewport <= offset + 1)
        {
            // reset false asks for more bills rather than a reload. The task is discarded, so the
            // scroll handler does not wait for it.
            _ = _vm.LoadAsync(reset: false);
        }
    }

    private async void OnBillExportChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox)
            return;
        if (checkBox.DataContext is not BillListItemDto bill)
            return;
        // Changes raised while the checkbox is not focused send no request.
        if (!checkBox.IsFocused)
            return;
        // A response already at hand would finish this handler inside the click, before the
        // click's two-way binding writes IsChecked back and undoes the rollback below.
        await Task.Yield();
        try
        {
            // The state after the click is the value the server is asked to store, and a null
            // state counts as false.
            bool newValue = checkBox.IsChecked ?? false;
            string endpoint = _vm.IsManager
                ? "api/sales/manager/bills"
                : "api/sales/bills";
            // The request is passed as a factory lambda rather than a built message, so the
            // session obtains the request to send by calling it.
            var response = await _vm.Session.FetchWithAuthAsync(() => new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Patch, endpoint)
            {
                Content = System.Net.Http.Json.JsonContent.Create(
                    new
                    {
                        exportedToSpreadSheet = newValue,
                        salesDataId = bill.Id
                    })
            });
            if (response.IsSuccessStatusCode)
            {
                // On success the model keeps the new value, so it agrees with the checkbox.
                bill.ExportedToSpreadSheet = newValue;
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
                {
                    Title = "Sukses",
                    Message = "Fatura u ndryshua me sukses.",
                    Type = Avalonia.Controls.Notifications.NotificationType.Success,
                    Expiration = TimeSpan.FromSeconds(5)
                });
            }
            else
            {
                // On a failed status the model goes back to the value it had before the click. A
                // 404 gets its own message and any other status gets a generic one.
                bill.ExportedToSpreadSheet = !newValue;
                string message = response.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "Fatura nuk ekziston."
                    : "Diçka shkoi gabim gjatë ndryshimit të faturës.";
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
                {
                    Title = "Gabim",
                    Message = message,
                    Type = Avalonia.Controls.Notifications.NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(6)
                });
            }
        }
        catch
        {
            // When the request throws, the flag is set to the opposite of the checkbox's current
            // state.
            bill.ExportedToSpreadSheet = !(checkBox.IsChecked ?? false);
            _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
            {
                Title = "Gabim",
                Message = "Diçka shkoi gabim gjatë ndryshimit të faturës.",
                Type = Avalonia.Controls.Notifications.NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(6)
            });
        }
    }

    private async void OnBillExportClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;
        if (button.DataContext is not BillListItemDto bill)
            return;
        try
        {
            // The button stays disabled for the whole export, so repeated clicks cannot start
            // parallel exports. The finally block re-enables it on every path, including the early
            // returns.
            button.IsEnabled = false;
            string endpoint = _vm.IsManager
                ? $"api/sales/manager/bills/{bill.Id}/export"
                : $"api/sales/bills/{bill.Id}/export";
            var response = await _vm.Session.FetchWithAuthAsync(() => new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, endpoint));
            if (!response.IsSuccessStatusCode)
            {
                // On a failed status the body is read as a plain error code. Two known codes map
                // to their own messages and any other text maps to a generic one.
                string errorCode = await response.Content.ReadAsStringAsync();
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
                {
                    Title = "Gabim",
                    Message = errorCode switch
                    {
                        "bill-not-found" => "Fatura nuk ekziston.",
                        "bill-has-no-sales" => "Fatura nuk ka produkte.",
                        _ => "Eksportimi i faturës dështoi.",
                    },
                    Type = Avalonia.Controls.Notifications.NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(6)
                });
                return;
            }
            var result = await response.Content.ReadFromJsonAsync<BillExportResponse>();
            // If the body is missing or has no lines, an error is shown and nothing is written.
            if (result is null || result.Lines.Count == 0)
            {
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
                {
                    Title = "Gabim",
                    Message = "Fatura nuk ka produkte për eksport.",
                    Type = Avalonia.Controls.Notifications.NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(6)
                });
                return;
            }
            // The server's lines are copied into BillExportLine objects field by field before they
            // are handed to the exporter.
            await SpreadSheetExporter.ExportBillAsync(
                result.Lines.Select(x => new BillExportLine
                {
                    Barcode = x.Barcode,
                    Quantity = x.Quantity,
                    Price = x.Price,
                    Vat = x.Vat,
                    DiscountPercent = x.DiscountPercent
                }).ToList());
            // The flag is set only after the exporter finishes, so an export that throws leaves it
            // unchanged.
            bill.ExportedToSpreadSheet = true;
            _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
            {
                Title = "Sukses",
                Message = "Fatura u eksportua në Documents/SyreLia.",
                Type = Avalonia.Controls.Notifications.NotificationType.Success,
                Expiration = TimeSpan.FromSeconds(6)
            });
        }
        catch (Exception ex)
        {
            // Any exception from the request, the JSON parsing or the export is shown with its
            // message and logged.
            _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
            {
                Title = "Gabim",
                Message = "Eksportimi i faturës dështoi: " + ex.Message,
                Type = Avalonia.Controls.Notifications.NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
            Logger.Error(ex.Message);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void OnBillDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;
        if (button.DataContext is not BillListItemDto bill)
            return;
        try
        {
            button.IsEnabled = false;
            try
            {
                // DeleteAsync receives the bill, the manager flag, a request sender bound to the
                // session, the confirm overlay and the notifier. It reports whether the bill was
                // deleted.
                bool deleted = await BillActions.DeleteAsync(
                    bill,
                    _vm.IsManager,
                    req => _vm.Session.FetchWithAuthAsync(req),
                    _mainWindow.ConfirmDialogOverlay,
                    _mainWindow._notificationManager
                );

                if (deleted)
                {
                    // Only a reported deletion removes the bill from the bound collection, which
                    // takes its row out of the list.
                    _vm.Bills.Remove(bill);
                }
            }
            finally
            {
                button.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the delete are logged and shown as a generic error. The button is
            // re-enabled in both finally blocks.
            Logger.Error(ex.Message);
            _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification() {
                Title = "Gabim",
                Message = "Fshirja e faturës dështoi.",
                Type = Avalonia.Controls.Notifications.NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(6)
            });            
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
    private void OnCommandClick(object? sender, RoutedEventArgs e)
    {
        // The sender is passed to ButtonCommand.Invoke.
        ButtonCommand.Invoke(sender);
    }
}
