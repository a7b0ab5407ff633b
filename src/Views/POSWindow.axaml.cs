/*
 * Runs the point-of-sale window: it resolves a POSViewModel from the service provider, makes it
 * the data context, and shares its session and a bottom-right notification manager with the
 * overlays and dialogs embedded in the window. Event handlers turn keys, clicks and scroll
 * positions into view-model calls or authenticated HTTP requests sent through the session's
 * FetchWithAuthAsync, then report the outcome as notifications. Cart actions check the cart first,
 * and employee sessions must pass RequireEmployeeLogin before shift, cash and billing operations.
 * Logging out sets a flag that OnClosed reads to decide whether closing this window also shuts the
 * desktop application down.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace SyreLia.Views;

public partial class POSWindow : Window, IDialogHost
{
    /// <summary>
    /// Assigned in the constructor before any event is subscribed; the handlers read cart, session,
    /// bills and search state through it.
    /// </summary>
    private readonly POSViewModel _vm;
    private readonly IServiceProvider _provider;
    public WindowNotificationManager NotificationManager;
    /// <summary>
    /// Set only by LogOutAndReturnAsync just before the window closes itself, so OnClosed can tell
    /// a logout apart from the user closing the window.
    /// </summary>
    private bool _returningToLogin;

    /// <summary>
    /// Picks the bills route from the session kind: a non-employee session uses api/sales/bills,
    /// and an employee session uses the employee route when IsSessionEmployee holds and the manager
    /// route otherwise. OnBillExportChanged sends its PATCH to this route, and OnBillExportClick
    /// appends /{id}/export to it.
    /// </summary>
    private string BillsEndpoint =>
        _vm.Session.IsEmployee
            ? (_vm.IsSessionEmployee ? "api/sales/employee/bills" : "api/sales/manager/bills")
            : "api/sales/bills";

    public SessionService Session => _vm.Session;

    public INotificationManager Notifications => NotificationManager;

    public POSWindow(IServiceProvider provider)
    {
        // Must run first, because the named controls used below are created by
        // InitializeComponent.
        InitializeComponent();
        _provider = provider;

        var vm = provider.GetRequiredService<POSViewModel>();
        DataContext = vm;
        _vm = vm;
        // Both overlays get the view model's session rather than one of their own.
        ResetCodeVerifyOverlay.Session = vm.Session;
        VerifyPasswordDialog.Session = vm.Session;
        // When the view model awaits ConfirmResetCodeAsync, the overlay's ShowAsync runs and its
        // result flows back into the view model.
        _vm.ConfirmResetCodeAsync = ResetCodeVerifyOverlay.ShowAsync;

        // MaxItems caps the number of notifications shown at once at five.
        NotificationManager = new WindowNotificationManager(this)
        {
            Position = NotificationPosition.BottomRight,
            MaxItems = 5
        };
        // Handing the same manager to the view model makes its messages appear in this window
        // alongside the handlers' own.
        _vm.NotificationManager = NotificationManager;

        Opened += OnOpened;
        KeyDown += OnWindowKeyDown;
    }

    /// <summary>
    /// Focuses the code input as soon as the window opens so product codes can be entered at once,
    /// then runs the startup update check.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        CodeInputBox.Focus();
        await _vm.CheckForStartupUpdateAsync();
    }

    /// <summary>
    /// F12 anywhere in the window exports the cart; marking the event handled stops it from routing
    /// to other handlers.
    /// </summary>
    private async void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.F12)
            return;

        e.Handled = true;
        await ExportExcelAsync();
    }

    private async void OnExportExcelClick(object? sender, RoutedEventArgs e) =>
        await ExportExcelAsync();

    /// <summary>
    /// Shared by the F12 key and the export button. An employee session with no logged-in employee
    /// and an empty cart are both refused with a notification before any file is written. On
    /// failure the exception message is shown and logged.
    /// </summary>
    private async Task ExportExcelAsync()
    {
        if (_vm.Session.IsEmployee && !_vm.IsEmployeeLoggedIn)
        {
            NotificationManager.Show(new Notification
            {
                Title = "Identifikimi kërkohet",
                Message = "Ju lutem identifikohuni si punonjës para eksportimit.",
                Type = NotificationType.Warning,
                Expiration = TimeSpan.FromSeconds(5)
            });
            return;
        }

        if (_vm.Cart.Count == 0)
        {
            NotificationManager.Show(new Notification
            {
                Title = "Info",
                Message = "Lista e produkteve është bosh.",
                Type = NotificationType.Information,
                Expiration = TimeSpan.FromSeconds(4)
            });
            return;
        }

        try
        {
            await SpreadSheetExporter.ExportBillFromCartAsync(_vm.Cart);
            // Runs only after the exporter returns, so an exception thrown while writing leaves
            // the cart not marked as exported.
            _vm.MarkCartExported();

            NotificationManager.Show(new Notification
            {
                Title = "Sukses",
                Message = "Fatura u eksportua në Documents/SyreLia.",
                Type = NotificationType.Success,
                Expiration = TimeSpan.FromSeconds(5)
            });
        }
        catch (Exception ex)
        {
            NotificationManager.Show(new Notification
            {
                Title = "Gabim",
                Message = $"Eksportimi i faturës dështoi: {ex.Message}",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(6)
            });

            Logger.Error(ex.Message);
        }
    }

    private async void OnCodeInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await _vm.AddByCodeCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// The lookup is posted at Loaded priority so it runs after the opened popup's visual tree is
    /// built, when its ScrollViewer can be found.
    /// </summary>
    private void OnClientDropDownOpened(object? sender, EventArgs e)
    {
        if (sender is not ComboBox combo)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            var scrollViewer = combo.GetVisualDescendants()
                .OfType<ScrollViewer>()
                .FirstOrDefault();

            if (scrollViewer is null)
                return;

            // Removing the handler before adding it keeps it attached only once, even though the
            // dropdown opens many times and may reuse the same ScrollViewer.
            scrollViewer.ScrollChanged -= OnClientScrollChanged;
            scrollViewer.ScrollChanged += OnClientScrollChanged;
        }, DispatcherPriority.Loaded);
    }

    private void OnClientScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroll)
            return;

        // Near-bottom test with one pixel of slack: with an extent of 1000 and a viewport of 400,
        // any offset of 599 or more loads the next page of clients. The call is not awaited, so
        // the scroll handler stays synchronous.
        if (scroll.Extent.Height - scroll.Viewport.Height <= scroll.Offset.Y + 1)
            _ = _vm.LoadClientsAsync();
    }

    /// <summary>
    /// Closes the day for the current unit. It checks, in order, for an empty cart, an employee
    /// login in employee sessions and a known UnitId. The password dialog must then return the same
    /// "close-shift" tag it was given; any other result ends the method without a message.
    /// </summary>
    private async void OnCloseShiftClick(object? sender, RoutedEventArgs e)
    {
        if (_vm.Cart.Count > 0)
        {
            NotificationManager.Show(new Notification
            {
                Title = "Gabim",
                Message = "Mbyll ose anullo faturën aktive para se të mbyllesh turnin.",
                Type = NotificationType.Error
            });

            return;
        }

        if (_vm.Session.IsEmployee && !_vm.RequireEmployeeLogin())
            return;

        if (_vm.UnitId is not { } unitId)
            return;

        try
        {
            var closedBy = await VerifyPasswordDialog.ShowAsync("close-shift");
            if (closedBy != "close-shift")
                return;

            // The request is passed as a factory, which lets FetchWithAuthAsync create a new
            // HttpRequestMessage for each send it makes, since HttpClient cannot send one message
            // instance twice.
            var response = await _vm.Session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Post, "api/cash-registers/close-day")
                {
                    Content = JsonContent.Create(
                        new
                        {
                            unitId = unitId,
                            employeeId = _vm.EmployeeId
                        })
                });

            if (!response.IsSuccessStatusCode)
            {
                // The error body arrives as a JSON string, so its surrounding quotes are trimmed
                // before matching: "day-not-open" in quotes becomes day-not-open. Codes that don't
                // match get the generic failure message.
                var errorCode = (await response.Content.ReadAsStringAsync()).Trim('"');

                NotificationManager.Show(new Notification
                {
                    Title = "Gabim",
                    Message = errorCode switch
                    {
                        "day-not-open" => "Dita nuk është e hapur. Çelni ditën para se ta mbyllni.",
                        "register-not-found" => "Arka nuk u gjet.",
                        _ => "Mbyllja e turnit dështoi."
                    },
                    Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(6)
                });
                return;
            }

            // If the body deserializes to null, ClosedAmount is null and appears as empty text in
            // the message.
            var result = await response.Content.ReadFromJsonAsync<CloseDayResponse>();

            NotificationManager.Show(new Notification
            {
                Title = "Turni u mbyll",
                Message = $"Arka u vendos në 0,00 €. Në arkë kishte {result?.ClosedAmount:0.00} €.",
                Type = NotificationType.Success,
                Expiration = TimeSpan.FromSeconds(10)
            });
        }
        catch (HttpRequestException)
        {
            // An HttpRequestException is reported as a lost connection without logging; any other
            // exception is logged and shown as a generic error.
            NotificationManager.Show(new Notification
            {
                Title = "Gabim",
                Message = "Nuk ka lidhje me internetin.",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(6)
            });
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);

            NotificationManager.Show(new Notification
            {
                Title = "Gabim",
                Message = "Diçka shkoi gabim.",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(6)
            });
        }
    }

    /// <summary>
    /// Both EmployeeId and UnitId must be known, or the button does nothing. The cash window gets
    /// its own CashRegisterViewModel bound to this session, employee and unit, and opens modally.
    /// </summary>
    private async void OnCashActionsClick(object? sender, RoutedEventArgs e)
    {
        if (_vm.Session.IsEmployee && !_vm.RequireEmployeeLogin())
            return;

        if (_vm.EmployeeId is not { } employeeId || _vm.UnitId is not { } unitId)
            return;

        var window = new CashActionsWindow(new CashRegisterViewModel(_vm.Session, employeeId, unitId));

        await window.ShowDialog(this);
    }

    /// <summary>
    /// An empty cart sets the view model's Error text rather than showing a notification. The cart
    /// is cleared only when the dialog reports success.
    /// </summary>
    private async void OnPaySlipClick(object? sender, RoutedEventArgs e)
    {
        if (_vm.Cart.Count < 1)
        {
            _vm.Error = "Shporta eshte e zbrazet";
            return;
        }

        var success = await NewPaySlipDialog.ShowAsync(_vm.Cart, null);

        if (success)
            _vm.Cart.Clear();
    }

    /// <summary>
    /// Follows the same flow as the pay slip, using the movement dialog.
    /// </summary>
    private async void OnMovementClick(object? sender, RoutedEventArgs e)
    {
        if (_vm.Cart.Count < 1)
        {
            _vm.Error = "Shporta eshte e zbrazet";
            return;
        }

        var success = await NewMovementDialog.ShowAsync(_vm.Cart);

        if (success)
            _vm.Cart.Clear();
    }

    /// <summary>
    /// Uses the same one-pixel near-bottom test as the client list and asks LoadBillsAsync for more
    /// bills without a reset.
    /// </summary>
    private void OnBillsScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroll)
            return;

        if (scroll.Extent.Height - scroll.Viewport.Height <= scroll.Offset.Y + 1)
            _ = _vm.LoadBillsAsync(reset: false);
    }

    /// <summary>
    /// Opens the employee login modally and hands it this window's view model.
    /// </summary>
    private async void OnEmployeeLoginClick(object? sender, RoutedEventArgs e)
    {
        var window = new EmployeeLoginWindow(_vm);
        await window.ShowDialog(this);
    }

    /// <summary>
    /// Makes the tapped line the only selected one. ReferenceEquals compares instances, so two
    /// lines with equal values stay distinct. Marking the event handled keeps the tap from reaching
    /// parent handlers.
    /// </summary>
    private void OnCartLineTapped(object? sender, RoutedEventArgs e)
    {
        if (sender is not Border { DataContext: POSCartLine line })
            return;

        foreach (POSCartLine other in _vm.Cart)
            other.IsSelected = ReferenceEquals(other, line);

        e.Handled = true;
    }

    /// <summary>
    /// Pages the product search results with the same near-bottom test used for clients and bills.
    /// </summary>
    private void OnSearchResultsScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroll)
            return;

        if (scroll.Extent.Height - scroll.Viewport.Height <= scroll.Offset.Y + 1)
            _ = _vm.LoadMoreSearchResultsAsync();
    }

    /// <summary>
    /// After a product is chosen, focus returns to the code input so the next code can be typed or
    /// scanned.
    /// </summary>
    private void OnSearchItemClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: POSProductSearchItem item })
            return;

        _vm.SelectSearchProductCommand.Execute(item);
        CodeInputBox.Focus();
    }

    /// <summary>
    /// Escape closes the results popup. Enter picks the first result as if it were clicked, but
    /// leaves the key unhandled when there are no results.
    /// </summary>
    private void OnProductSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _vm.IsProductSearchOpen = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            var first = _vm.ProductSearchResults.FirstOrDefault();

            if (first is not null)
            {
                _vm.SelectSearchProductCommand.Execute(first);
                CodeInputBox.Focus();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Reopens the popup on focus only when earlier results exist and the search text isn't blank.
    /// </summary>
    private void OnProductSearchGotFocus(object? sender, RoutedEventArgs e)
    {
        if (_vm.ProductSearchResults.Count > 0 &&
            !string.IsNullOrWhiteSpace(_vm.ProductSearchText))
        {
            _vm.IsProductSearchOpen = true;
        }
    }

    /// <summary>
    /// Sends the box's new value to BillsEndpoint as a PATCH and stores it on the bill on success.
    /// Any non-success status sets the bill's flag to the opposite of what was sent, so the box
    /// returns to its earlier state.
    /// </summary>
    private async void OnBillExportChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox || checkBox.DataContext is not BillListItemDto bill)
            return;
        // Only a focused checkbox is a user click; the handler also fires when IsChecked changes
        // from a binding or list recycling, and those must not send a PATCH. Such a change, like
        // the rollback below while the box keeps its focus, already matches the bill's flag.
        if (!checkBox.IsFocused || checkBox.IsChecked == bill.ExportedToSpreadSheet)
            return;
        // A response already at hand would finish this handler inside the click, before the
        // click's two-way binding writes IsChecked back and undoes the rollback below.
        await Task.Yield();

        try
        {
            var newValue = checkBox.IsChecked == true;
            var response = await _vm.Session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Patch, BillsEndpoint)
                {
                    Content = JsonContent.Create(
                        new
                        {
                            exportedToSpreadSheet = newValue,
                            billsId = bill.Id
                        })
                });

            if (response.IsSuccessStatusCode)
            {
                bill.ExportedToSpreadSheet = newValue;
                NotificationManager.Show(new Notification
                {
                    Title = "Sukses",
                    Message = "Fatura u ndryshua me sukses.",
                    Type = NotificationType.Success,
                    Expiration = TimeSpan.FromSeconds(5)
                });
            }
            else
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    NotificationManager.Show(new Notification
                    {
                        Title = "Nuk ekziston",
                        Message = "Fatura nuk ekziston.",
                        Type = NotificationType.Error,
                        Expiration = TimeSpan.FromSeconds(6)
                    });
                }
                else
                {
                    NotificationManager.Show(new Notification
                    {
                        Title = "Gabim",
                        Message = "Diçka shkoi gabim gjatë ndryshimit të faturës.",
                        Type = NotificationType.Error,
                        Expiration = TimeSpan.FromSeconds(6)
                    });
                }

                // A 404 and other failures differ only in their message, and both roll back:
                // ticking an unticked box sends true, and a failure restores false.
                bill.ExportedToSpreadSheet = !newValue;
            }
        }
        catch
        {
            // newValue is scoped to the try block, so the catch works out the rollback again from
            // the box's current state.
            bill.ExportedToSpreadSheet = !(checkBox.IsChecked == true);
            NotificationManager.Show(new Notification
            {
                Title = "Gabim",
                Message = "Diçka shkoi gabim gjatë ndryshimit të faturës.",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(6)
            });
        }
    }

    /// <summary>
    /// Fetches a bill's lines from BillsEndpoint/{id}/export and writes them to a spreadsheet.
    /// IsExporting stays raised for the whole operation, and the finally block clears it on every
    /// exit, including early returns and exceptions.
    /// </summary>
    private async void OnBillExportClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: BillListItemDto bill })
            return;

        try
        {
            bill.IsExporting = true;

            var exportUrl = $"{BillsEndpoint}/{bill.Id}/export";
            var response = await _vm.Session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Get, exportUrl));

            if (!response.IsSuccessStatusCode)
            {
                // The raw body is compared with the known error codes; anything else gets the
                // generic export failure.
                var error = await response.Content.ReadAsStringAsync();
                NotificationManager.Show(new Notification
                {
                    Title = "Gabim",
                    Message = error switch
                    {
                        "bill-not-found" => "Fatura nuk ekziston.",
                        "bill-has-no-sales" => "Fatura nuk ka produkte.",
                        _ => "Eksportimi i faturës dështoi."
                    },
                    Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(6)
                });
                return;
            }

            var payload = await response.Content.ReadFromJsonAsync<BillExportResponse>();
            // Refuses both a null payload and a payload with no lines.
            if (payload is null || payload.Lines.Count == 0)
            {
                NotificationManager.Show(new Notification
                {
                    Title = "Gabim",
                    Message = "Fatura nuk ka produkte për eksport.",
                    Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(6)
                });
                return;
            }

            // Copies the response lines field by field into BillExportLine objects before writing
            // them.
            await SpreadSheetExporter.ExportBillAsync(
                payload.Lines.Select(x => new BillExportLine
                {
                    Barcode = x.Barcode,
                    Quantity = x.Quantity,
                    Price = x.Price,
                    Vat = x.Vat,
                    DiscountPercent = x.DiscountPercent
                })
                .ToList());

            NotificationManager.Show(new Notification
            {
                Title = "Sukses",
                Message = "Fatura u eksportua në Documents/SyreLia.",
                Type = NotificationType.Success,
                Expiration = TimeSpan.FromSeconds(6)
            });

            // Set only after the file is written, so a failed write leaves the bill unmarked.
            bill.ExportedToSpreadSheet = true;
        }
        catch (Exception ex)
        {
            NotificationManager.Show(new Notification
            {
                Title = "Gabim",
                Message = $"Eksportimi i faturës dështoi: {ex.Message}",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
        }
        finally
        {
            bill.IsExporting = false;
        }
    }

    /// <summary>
    /// Checks the employee login and a non-empty cart, asks for an owner unit when
    /// NeedsUnitSelection holds, then shows the payment overlay for the current total. A null from
    /// the unit picker or from the payment overlay cancels with no side effects. unitId stays null
    /// when no unit selection is needed.
    /// </summary>
    private async void OnCompleteBillClick(object? sender, RoutedEventArgs e)
    {
        if (_vm.Session.IsEmployee && !_vm.RequireEmployeeLogin())
            return;

        if (_vm.Cart.Count == 0)
        {
            _vm.Error = "Shporta është bosh";
            return;
        }

        long? unitId = null;

        if (_vm.NeedsUnitSelection)
        {
            unitId = await SelectOwnerUnitAsync();

            if (unitId is null)
                return;
        }

        var result = await PaymentDialogOverlay.ShowAsync(_vm.Total);

        if (result is null)
            return;

        var success = await _vm.CompleteBillAsync(
            result.PaymentType,
            result.InvoiceDiscount,
            result.CashAmount,
            result.CardAmount,
            unitId);

        // The is > 0 pattern is false for null and zero, so change is shown only for a successful
        // bill with a positive amount; a Change of 2.6 is shown as 2.60 €.
        if (success && result.Change is > 0)
        {
            NotificationManager.Show(new Notification
            {
                Title = "Kusuri",
                Message = $"Kthe {result.Change:0.00} € klientit.",
                Type = NotificationType.Information,
                Expiration = TimeSpan.FromSeconds(15)
            });
        }
    }

    /// <summary>
    /// Returns null when loading fails or no units exist. With exactly one unit it picks that unit
    /// without asking; otherwise it opens the picker and passes LastSelectedUnitId to it. A chosen
    /// id is remembered in LastSelectedUnitId for the next bill, and a cancelled pick leaves it
    /// unchanged.
    /// </summary>
    private async Task<long?> SelectOwnerUnitAsync()
    {
        List<Unit> units;
        try
        {
            units = await _vm.LoadUnitsAsync();
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            NotificationManager.Show(new Notification
            {
                Title = "Gabim",
                Message = "Nuk mund të ngarkoheshin njësitë.",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(6)
            });
            return null;
        }

        if (units.Count == 0)
        {
            NotificationManager.Show(new Notification
            {
                Title = "Asnjë njësi",
                Message = "Krijoni një njësi para se të bëni faturë.",
                Type = NotificationType.Warning,
                Expiration = TimeSpan.FromSeconds(6)
            });
            return null;
        }

        if (units.Count == 1)
        {
            _vm.LastSelectedUnitId = units[0].Id;
            return units[0].Id;
        }

        var selected = await SelectUnitDialogOverlay.ShowAsync(units, _vm.LastSelectedUnitId);

        if (selected is not null)
            _vm.LastSelectedUnitId = selected;

        return selected;
    }

    private async void OnLogoutClick(object? sender, RoutedEventArgs e)
    {
        await LogOutAndReturnAsync();
    }

    /// <summary>
    /// Refuses while HasOpenInvoices holds. The flag is set before the logout and before Close, so
    /// OnClosed sees it and leaves the application running. The login window is shown before this
    /// one closes.
    /// </summary>
    private async Task LogOutAndReturnAsync()
    {
        if (_vm.HasOpenInvoices)
        {
            NotificationManager.Show(new Notification
            {
                Title = "Gabim",
                Message = "Mbyll ose anullo faturat aktive para se të dalësh.",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(5)
            });
            return;
        }

        _returningToLogin = true;
        await _vm.Session.LogOutAsync();
        await App.ShowLoginAsync();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        // For a session employee, closing the window any way other than logging out ends the
        // application; other sessions leave the lifetime running.
        if (_vm.IsSessionEmployee && !_returningToLogin &&
            Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }
    /// <summary>
    /// Does nothing for session employees. The button stays disabled while the delete runs, so
    /// further clicks can't start a second request, and the finally block enables it again. The
    /// bill is removed from the view model's list only when DeleteAsync returns true.
    /// </summary>
    private async void OnBillDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not BillListItemDto bill)
            return;

        if (_vm.IsSessionEmployee)
            return;

        button.IsEnabled = false;
        try
        {
            if (await BillActions.DeleteAsync(
                    bill,
                    _vm.Session.IsEmployee,
                    req => _vm.Session.FetchWithAuthAsync(req),
                    ConfirmDialog,
                    NotificationManager))
            {
                _vm.RemoveBill(bill);
            }
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
}
