/*
 * A dialog control records a stock movement of cart products from one unit to another. ShowAsync
 * binds the caller's cart, resets the form, shows the control and returns a task that finishes
 * only when Close sets the TaskCompletionSource: true after a successful save, false on cancel.
 * Units are fetched once into a collection that both pickers share, and for employee sessions the
 * source unit is locked to the employee's own unit. Saving checks the selections and the cart,
 * posts them through the session's authenticated fetch to a route chosen by role, then closes and
 * tries to export the returned lines to a spreadsheet.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.Views;

public partial class NewMovementDialog : UserControl
{
    /// <summary>
    /// A new one is created on each ShowAsync. TrySetResult ignores a second completion, so calling
    /// Close more than once does not throw.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;
    /// <summary>
    /// Blocks re-entry while a POST is in flight, because a second click can run the async void
    /// handler again before the first one finishes.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Set only after the units are added. A failed fetch leaves it false, so the next ShowAsync
    /// tries again.
    /// </summary>
    private bool _unitsLoaded;

    /// <summary>
    /// Looked up from the top level on every access, and null while the control is not inside an
    /// IDialogHost.
    /// </summary>
    private IDialogHost? Host => TopLevel.GetTopLevel(this) as IDialogHost;

    private ObservableCollection<POSCartLine> _cart = new();
    private readonly ObservableCollection<Unit> _units = new();
    private LookupService? _lookup;
    /// <summary>
    /// Resolved from the app's service container on first use, then cached.
    /// </summary>
    private LookupService Lookup => _lookup ??= App.Services.GetRequiredService<LookupService>();

    public NewMovementDialog()
    {
        InitializeComponent();
        IsVisible = false;
        // Both pickers share one collection, so a single load fills them both.
        FromUnitBox.ItemsSource = _units;
        ToUnitBox.ItemsSource = _units;
    }

    public async Task<bool> ShowAsync(ObservableCollection<POSCartLine> cart)
    {
        // The caller's collection is used by reference, not copied, so the validation and the
        // payload read its current lines.
        _cart = cart;
        ProductsList.ItemsSource = _cart;

        // reset selections
        FromUnitBox.SelectedItem = null;
        ToUnitBox.SelectedItem = null;
        // Re-enabled because an earlier employee session may have locked it. LoadUnitsAsync locks
        // it again when needed.
        FromUnitBox.IsEnabled = true;

        ErrorText.IsVisible = false;
        ErrorText.Text = "";

        IsVisible = true;
        _tcs = new TaskCompletionSource<bool>();
        // Not awaited, so the caller waits only for the dialog result. Its errors are caught
        // inside and shown in ErrorText.
        _ = LoadUnitsAsync();
        return await _tcs.Task;
    }

    private async Task LoadUnitsAsync()
    {
        var host = Host;
        if (host == null) return;

        // Saving stays disabled until the pickers are filled and any employee lock is applied.
        SaveButton.IsEnabled = false;
        try
        {
            if (!_unitsLoaded)
            {
                var units = await Lookup.GetAllUnitsAsync();
                foreach (var u in units) _units.Add(u);
                _unitsLoaded = true;
            }

            // If employee, lock "from" unit to their unit
            if (host.Session.IsEmployee)
            {
                var myUnit = host.Session.EmployeeSession?.UnitId;
                if (myUnit != null)
                {
                    // If the employee's unit is not in the list, the picker ends up disabled with
                    // no selection, and a save is rejected for missing units.
                    FromUnitBox.SelectedItem = _units.FirstOrDefault(u => u.Id == myUnit);
                    FromUnitBox.IsEnabled = false;
                }
            }
        }
        catch (HttpRequestException)
        {
            ShowError("Nuk ka lidhje me internetin.");
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            ShowError("Diçka shkoi gabim.");
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (_isSaving) return;
        var host = Host;
        if (host == null) return;

        var fromUnit = FromUnitBox.SelectedItem as Unit;
        var toUnit = ToUnitBox.SelectedItem as Unit;

        if (fromUnit == null || toUnit == null)
        {
            ShowError("Zgjidhni të dyja njësitë.");
            return;
        }
        if (fromUnit.Id == toUnit.Id)
        {
            ShowError("Njësitë duhet të jenë të ndryshme.");
            return;
        }

        if (_cart.Count == 0)
        {
            ShowError("Shporta është e zbrazët.");
            return;
        }
        if (_cart.Any(p => p.Quantity <= 0))
        {
            ShowError("Sasia duhet të jetë më e madhe se zero.");
            return;
        }
        // Example: lines with product ids 5, 7 and 5 give 2 distinct ids against 3 lines, so the
        // save is refused.
        if (_cart.Select(p => p.ProductId).Distinct().Count() != _cart.Count)
        {
            ShowError("Produkti i njëjtë shfaqet më shumë se një herë.");
            return;
        }

        ErrorText.IsVisible = false;

        var payload = new NewMovementBody
        {
            FromUnitId = fromUnit.Id,
            ToUnitId = toUnit.Id,
            Products = _cart.Select(p => new ProductMovementBody
            {
                ProductId = p.ProductId,
                Quantity = p.Quantity
            }).ToList()
        };

        var url = host.Session.IsEmployee
            ? "api/movements/employee"
            : "api/movements";

        _isSaving = true;
        SaveButton.IsEnabled = false;
        try
        {
            // The request is given as a factory so the session can build a new message for each
            // send, since HttpClient sends a message instance only once.
            var res = await host.Session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(payload) });

            // The dialog stays open, so the user can correct the form and retry. The raw response
            // body is logged for diagnosis.
            if (!res.IsSuccessStatusCode)
            {
                var errorMsg = res.StatusCode switch
                {
                    System.Net.HttpStatusCode.BadRequest => "Kërkesa juaj është gabim.",
                    System.Net.HttpStatusCode.InternalServerError => "Gabim në server.",
                    _ => "Diçka shkoi gabim. Provo përsëri.",
                };
                Notify("Gabim", errorMsg, Avalonia.Controls.Notifications.NotificationType.Error);
                var body = await res.Content.ReadAsStringAsync();
                Logger.HttpError("POST", url, res.StatusCode.ToString(), body);
                return;
            }

            var exportResponse = await res.Content.ReadFromJsonAsync<MovementExportResponse>();

            // Closing comes before the export, so the caller receives true even if writing the
            // file fails; that case only produces a warning.
            Close(true);
            Notify("Sukses", "Lëvizja u shtua me sukses.",
                Avalonia.Controls.Notifications.NotificationType.Success);

            // Matches a non-null response that has at least one line. A null body or an empty list
            // skips the export.
            if (exportResponse is { Lines.Count: > 0 })
            {
                try
                {
                    var filePath = await SpreadSheetExporter.ExportMovementAsync(exportResponse);
                    Notify("Skedari u krijua", filePath,
                        Avalonia.Controls.Notifications.NotificationType.Information);
                }
                catch (Exception exportEx)
                {
                    Logger.Error(exportEx.Message);
                    Notify("Kujdes", "Lëvizja u ruajt, por skedari nuk u krijua.",
                        Avalonia.Controls.Notifications.NotificationType.Warning);
                }
            }
        }
        catch (HttpRequestException)
        {
            Notify("Gabim", "Nuk ka lidhje me internetin",
                Avalonia.Controls.Notifications.NotificationType.Error);
        }
        catch (Exception ex)
        {
            Notify("Gabim", "Diçka shkoi gabim.",
                Avalonia.Controls.Notifications.NotificationType.Error);
            Logger.Error(ex.Message);
        }
        finally
        {
            // Runs on every outcome, so a failed save can be tried again.
            _isSaving = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void Close(bool result)
    {
        IsVisible = false;
        // Unlocks the source picker so the next ShowAsync starts unlocked.
        FromUnitBox.IsEnabled = true;
        _tcs?.TrySetResult(result);
    }

    private void Notify(string title, string message, Avalonia.Controls.Notifications.NotificationType type)
    {
        // Shows nothing when the control is not attached to a host.
        Host?.Notifications.Show(new Avalonia.Controls.Notifications.Notification(
            title, message, type, TimeSpan.FromSeconds(8)));
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }
}
