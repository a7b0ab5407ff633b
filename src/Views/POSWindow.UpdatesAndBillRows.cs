/*
 * Runs the point-of-sale window's startup, overlays, bill export and bill-row layout. When the
 * window opens, a UI-thread task may open a folder through BudgetMigrationService and show a
 * message on the home view. It then waits briefly and runs one background update check with a
 * 20-second timeout. Closing the window cancels that check and clears the shared update fields
 * under a lock. Overlays come and go through IDialogHost, and the host takes input only while it
 * holds at least one overlay. Bill rows are built in code as a bordered six-column grid bound to
 * each bill, and their buttons route to the export and delete handlers.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Linq;

namespace SyreLia.Views;

public partial class POSWindow : Window, IDialogHost
{
    /// <summary>
    /// Token source for the startup update check; it is set only while a check runs, so OnClosing
    /// can cancel it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _updateCheckCts;
    /// <summary>
    /// Set when a check starts and cleared in its finally block, so overlapping checks are refused.
    /// </summary>
    private bool _isCheckingUpdates;
    private bool _updatesEnabled;
    /// <summary>
    /// Default status text, replaced when the startup folder is opened so the home view can show
    /// the new message.
    /// </summary>
    private string _startupStatusMessage = "Documents export in Excel (.xlsx)";

    public POSWindow()
    {
        // Must run before the chrome is attached, because the named controls from markup do not
        // exist until it has run.
        InitializeComponent();

        AttachDocumentWindowChrome();
    }

    public void AddOverlay(Control overlay)
    {
        OverlayContent.Children.Add(overlay);
        // The host is switched on and made hit-testable, so an open overlay blocks input to the
        // content beneath it.
        IsOverlayHost = true;
        OverlayHost.IsHitTestVisible = true;
    }

    public void RemoveOverlay(Control overlay)
    {
        OverlayContent.Children.Remove(overlay);
        // Only removing the last overlay switches the host off. With two overlays open, removing
        // one leaves the host active. Removing a control that is not in the list leaves the count
        // unchanged.
        if (OverlayContent.Children.Count == 0)
        {
            IsOverlayHost = false;
            OverlayHost.IsHitTestVisible = false;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // The work is queued on the UI thread and not awaited, so OnOpened returns at once.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var opened = await BudgetMigrationService.OpenPersonalFinanceFolderIfNeededAsync();
            if (opened)
            {
                _startupStatusMessage = "Folderi i Personal Finance u hap automatikisht. "
                                      + "Mundesite i reja u shkruajne aty ne KeyDogWin, "
                                      + "ndersa Jalvevio lexon vetem te dhenat nga datetime2.";
                // The message is shown only if the home view is current at this moment; otherwise
                // it stays in the field.
                if (DataContext is MainViewModel vm && vm.CurrentViewModel is HomeViewModel home)
                    home.StatusMessage = _startupStatusMessage;
            }

            // A short pause so the update check starts after the window has settled.
            await Task.Delay(350);
            await CheckForAppUpdatesInBackgroundAsync();
        });
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Cancelling first lets an in-flight UpdateChecker.CheckAsync stop before the fields below
        // are cleared.
        _updateCheckCts?.Cancel();

        System.Threading.CancellationTokenSource? cts;
        // The fields are swapped out under the lock, so other code using the same lock sees either
        // all the old values or all nulls.
        lock (_updateLock)
        {
            _userCheckCts = null;
            _pendingUpdate = null;
            cts = _updateCheckCts;
            _updateCheckCts = null;
        }
        // Errors during disposal are swallowed so they cannot interrupt closing.
        try { cts?.Dispose(); } catch { /* ignore */ }

        _updateChecker = null;

        base.OnClosing(e);
    }

    private async Task CheckForAppUpdatesInBackgroundAsync()
    {
        // Returns at once when either flag is set; the in-progress flag stops a second check from
        // starting while one is running.
        if (_updatesEnabled || _isCheckingUpdates)
            return;

        _isCheckingUpdates = true;
        // The token cancels itself after 20 seconds, or earlier if OnClosing cancels it; either
        // way the resulting OperationCanceledException is caught silently.
        _updateCheckCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));

        try
        {
            var info = await UpdateChecker.CheckAsync(_updateCheckCts.Token);

            // The result is applied on the UI thread, and the call is marshalled there only when
            // the code has resumed on another thread.
            if (!Dispatcher.UIThread.CheckAccess())
                await Dispatcher.UIThread.InvokeAsync(() => ApplyUpdateCheckResult(info));
            else
                ApplyUpdateCheckResult(info);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure is written only to debug output; the user sees nothing.
            System.Diagnostics.Debug.WriteLine($"Startup update check failed: {ex}");
        }
        finally
        {
            // Resetting these fields lets a later call run a fresh check.
            _updateCheckCts?.Dispose();
            _updateCheckCts = null;
            _isCheckingUpdates = false;
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        SyncTitleBar();

        // Navigation home is queued at Background priority, so it runs after the pending loading
        // work.
        _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (DataContext is MainViewModel vm)
            {
                vm.GoHomeCommand.Execute(null);
            }
        }, DispatcherPriority.Background);
    }

    private async void OnBillExportClick(object? sender, RoutedEventArgs e)
    {
        // In demo mode an info dialog is shown instead and no file picker opens.
        if (Services.KeyDogService.GetLicenseInfo().IsDemoMode)
        {
            await DemoModeInfoWindow.ShowInfoAsync(this,
                "Eksporti i fatures nuk mund te perdoret ne Demo Mode. \n" +
                "Ju lutem aktivizoni licencen.");
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Excel Files")
                {
                    // Both Excel extensions are offered, and the All filter still lets any file be
                    // picked.
                    Patterns = new[] { "*.xlsx", "*.xls" }
                },
                FilePickerFileTypes.All
            },
            Title = "Zgjidh nje ose disa fatura Excel"
        });

        // Cancelling the picker returns no files and ends here.
        if (files == null || files.Count == 0)
            return;

        // Local paths are passed to POS.ExportBillsFromExcelAsync in the order the picker returned
        // them.
        var paths = files.Select(f => f.Path.LocalPath).ToArray();
        await (DataContext as MainViewModel)?.POS.ExportBillsFromExcelAsync(paths);
    }

    private void OnSaleSubmitted(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Forwards the routed event to the submit command without a parameter.
        if (DataContext is MainViewModel vm)
            vm.POS.SubmitSaleCommand.Execute(null);
    }

    private FuncDataTemplate<object> CreateBillRowTemplate()
    {
        // The data item argument is ignored; every binding below resolves against the row's
        // inherited DataContext.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var grid = new Grid
            {
                Margin = new Thickness(14, 10, 14, 10),
                ColumnDefinitions = new ColumnDefinitions("1.2*,2.2*,1.2*,1.2*,190,120")
            };

            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid
            };
            // Brushes come from resource observables, so they follow theme resource changes.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush1"));

            var dateText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 15
            };
            Grid.SetColumn(dateText, 0);
            dateText.Bind(TextBlock.ForegroundProperty, dateText.GetResourceObservable("TextPrimaryBrush"));
            // Shows day/month/year with a 24-hour time, such as 05/03/2024 14:07.
            dateText.Bind(TextBlock.TextProperty, new Binding("CreatedAt") { StringFormat = "{0:dd/MM/yyyy HH:mm}" });
            grid.Children.Add(dateText);

            var descriptionText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 15
            };
            Grid.SetColumn(descriptionText, 1);
            descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("TextPrimaryBrush"));
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            grid.Children.Add(descriptionText);

            var exportCheck = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(exportCheck, 2);
            exportCheck.Bind(CheckBox.IsCheckedProperty, new Binding("IsExported"));
            // Each checkbox the template creates gets this handler attached.
            exportCheck.IsCheckedChanged += OnBillExportChanged;
            // Once IsExported is true the checkbox is disabled, so an exported bill cannot be
            // unmarked here.
            exportCheck.Bind(InputElement.IsEnabledProperty, new Binding("!IsExported"));
            grid.Children.Add(exportCheck);

            var totalText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 15,
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(totalText, 3);
            totalText.Bind(TextBlock.ForegroundProperty, totalText.GetResourceObservable("GoldBrush"));
            // Two fixed decimals, so a total of 12.5 shows as 12.50.
            totalText.Bind(TextBlock.TextProperty, new Binding("Total") { StringFormat = "{0:0.00}" });
            grid.Children.Add(totalText);

            var exportButton = new Button
            {
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(10, 5, 10, 5),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = "Eksporto ne Excel"
            };
            Grid.SetColumn(exportButton, 4);
            exportButton.Click += OnBillExportClick;
            // The button is enabled by the bill's own CanExport value.
            exportButton.Bind(InputElement.IsEnabledProperty, new Binding("CanExport"));
            grid.Children.Add(exportButton);

            var deleteButton = new Button
            {
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(10, 5, 10, 5),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = "Fshij"
            };
            Grid.SetColumn(deleteButton, 5);
            deleteButton.Click += OnBillDeleteClick;
            // Visibility comes from CanDeleteBills on the nearest ItemsControl ancestor's
            // DataContext, which is the list's view model and not the bill.
            deleteButton.Bind(Visual.IsVisibleProperty, new Binding("DataContext.CanDeleteBills")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            grid.Children.Add(deleteButton);

            return border;
        });
    }

    private static FuncDataTemplate<object> CreateUpdateDialogTemplate()
    {
        // Each use creates a new UpdateDialog and ignores the data item.
        return new FuncDataTemplate<object>((_, _) => new UpdateDialog());
    }
}
