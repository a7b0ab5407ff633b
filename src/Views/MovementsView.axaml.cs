/*
 * Code-behind for a list of movements. It takes its view model from the service provider, sets it
 * as DataContext, and keeps the main window for toast notifications. Scrolling to the bottom asks
 * the view model for more rows. Checking a row's export box sends a PATCH request, and any failure
 * sets the row's Exported flag back to false.
 */
using System;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class MovementsView : UserControl
{
    private readonly MovementsViewModel _vm;
    private readonly MainWindow _mainWindow;

    public MovementsView(IServiceProvider provider)
    {
        InitializeComponent();
        var vm = provider.GetRequiredService<MovementsViewModel>();
        DataContext = vm;
        _vm = vm;
        _mainWindow = provider.GetRequiredService<MainWindow>();
    }

    /// <summary>
    /// The viewer counts as at the bottom when the remaining scroll distance is within one pixel.
    /// For example, extent 1000, bounds 400 and offset 599.5 give 600 &lt;= 600.5, which starts a
    /// load. The Loading check keeps a load from starting while another is running.
    /// </summary>
    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer sv || _vm.Loading) return;
        if (sv.Extent.Height - sv.Bounds.Height <= sv.Offset.Y + 1)
            _ = _vm.LoadAsync(false);
    }

    private async void OnMovementExportChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox toggle || toggle.DataContext is not MovementListItemDto movement)
            return;
        // Only a focused box that turns checked gets past this line. Unchecking, and the rollbacks
        // below that set the flag to false, return here.
        if (!toggle.IsFocused || toggle.IsChecked != true)
            return;
        // A response already at hand would finish this handler inside the click, before the
        // click's two-way binding writes IsChecked back and undoes the rollback below.
        await Task.Yield();

        try
        {
            // Manager sessions use the manager route, and both routes embed the movement id.
            var url = _vm.IsManager ? $"api/movements/manager/{movement.Id}/export" : $"api/movements/{movement.Id}/export";
            var response = await _vm.Session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Patch, url));

            if (response.IsSuccessStatusCode)
            {
                movement.Exported = true;
                Notify("Sukses", "Lëvizja u shënua si e eksportuar.", NotificationType.Success);
            }
            else
            {
                // Resetting the flag in each failure path unchecks the box, so it shows the
                // server's result.
                movement.Exported = false;
                Logger.Error($"{(int)response.StatusCode} PATCH {url}");
                Notify("Gabim", response.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "Lëvizja nuk ekziston."
                    : "Diçka shkoi gabim gjatë ndryshimit të lëvizjes.", NotificationType.Error);
            }
        }
        catch (HttpRequestException) { movement.Exported = false; Notify("Gabim", "Nuk ka lidhje me internetin.", NotificationType.Error); }
        catch (Exception ex) { movement.Exported = false; Logger.Error(ex.Message); Notify("Gabim", "Diçka shkoi gabim gjatë ndryshimit të lëvizjes.", NotificationType.Error); }
    }

    private void Notify(string title, string message, NotificationType type)
    {
        // Each toast expires after six seconds.
        _mainWindow._notificationManager.Show(new Notification
        {
            Title = title, Message = message, Type = type,
            Expiration = TimeSpan.FromSeconds(6)
        });
    }

    private void OnCommandClick(object? sender, RoutedEventArgs e) => ButtonCommand.Invoke(sender);
}
