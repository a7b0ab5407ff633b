using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SyreLia.Services;

namespace SyreLia.Views;

// Dialog i integruar brenda dritares (jo ndarje e re e sistemit operativ):
// lista e printerëve të disponueshëm dhe zgjedhja e njërit.
// E thirrur nga kodi si një task.
public partial class SelectPrinterDialog : UserControl
{
    // Printeri i përdorur herën e fundit mbetet i zgjedhur në hapjen pasuese.
    private static string? _lastPrinter;

    private readonly ObservableCollection<PrinterInfo> _printers = new();
    private TaskCompletionSource<string?>? _tcs;

    // Versioni i ngarkimit të printerëve: rezultati i një ngarkimi më të vjetër
    // (p.sh. pas një refresh të shpejtë) hidhet me heshtje, që të mos mbishkruajë
    // listën e printerëve të re.
    private int _loadVersion;

    public SelectPrinterDialog()
    {
        InitializeComponent();
        // Hidden until ShowAsync makes it visible.
        IsVisible = false;
        PrintersList.ItemsSource = _printers;
    }

    // Tregon dialogun dhe kthen task-un që përfundon kur përdoruesi
    // shtyp "Printo" (kthen printerin) ose "Anulo" / Escape (kthen null).
    // Nëse dialogu është tashmë i hapur, kthen të njëjtin task të dialogut të hapur
    // (në vend që të hapë dy pasqyra dialogu njëkohësisht).
    public Task<string?> ShowAsync()
    {
        // A second call while open shares the pending task instead of resetting the dialog.
        if (_tcs is { Task.IsCompleted: false })
        {
            return _tcs.Task;
        }

        _tcs = new TaskCompletionSource<string?>();

        ErrorText.IsVisible = false;
        EmptyText.IsVisible = false;
        PrintButton.IsEnabled = false;
        IsVisible = true;

        _ = LoadPrintersAsync(); // lista plotësohet kur të vijë rezultati

        return _tcs.Task;
    }

    private async Task LoadPrintersAsync()
    {
        var version = ++_loadVersion;
        // Captured before the await so a refresh keeps the user's current pick; on a fresh open
        // the list is empty, so the last confirmed printer is used instead.
        var keep = (PrintersList.SelectedItem as PrinterInfo)?.Name ?? _lastPrinter;
        LoadingText.IsVisible = true;
        EmptyText.IsVisible = false;
        ErrorText.IsVisible = false;
        RefreshButton.IsEnabled = false;

        try
        {
            var printers = await PrinterService.GetPrintersAsync();
            // A newer load or a Close has bumped the version, so this result is stale and must not
            // touch the list.
            if (version != _loadVersion)
            {
                return; // janë nisur një ngarkim më i ri rrugës
            }

            _printers.Clear();
            foreach (var printer in printers)
            {
                _printers.Add(printer);
            }

            EmptyText.IsVisible = printers.Count == 0;
            // Falls back from the kept name, to the system default, to the first entry; with no
            // printers it is null, which leaves Print disabled.
            PrintersList.SelectedItem = printers.FirstOrDefault(p => p.Name == keep)
                                        ?? printers.FirstOrDefault(p => p.IsDefault)
                                        ?? printers.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            if (version == _loadVersion)
            {
                ShowError("Nuk mund të ngarkoheshin printerët.");
            }
        }
        finally
        {
            // Only the latest load resets these; a stale one would hide the spinner while the
            // newer load is still running.
            if (version == _loadVersion)
            {
                LoadingText.IsVisible = false;
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private void OnRefreshClick(object? sender, RoutedEventArgs e) => _ = LoadPrintersAsync();

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        PrintButton.IsEnabled = PrintersList.SelectedItem is PrinterInfo;
    }

    private void OnListDoubleTapped(object? sender, TappedEventArgs e) => Confirm();

    private void OnPrintClick(object? sender, RoutedEventArgs e) => Confirm();

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);

    private void Confirm()
    {
        // Enter or a double click with nothing selected leaves the dialog open.
        if (PrintersList.SelectedItem is not PrinterInfo printer)
        {
            return;
        }

        _lastPrinter = printer.Name;
        Close(printer.Name);
    }

    // version rritet edhe këtu, për t'i heshtur çdo ngarkim të pending para se ai të shkruajë
    // mbi PrintersList pas mbylljes së dialogut.
    private void Close(string? result)
    {
        // A load still awaiting after close then sees a mismatched version and drops its result,
        // so the hidden dialog is not refilled.
        _loadVersion++;
        IsVisible = false;
        _printers.Clear(); // hiq referencat e printerëve ndërmjet hapjeve

        // TrySetResult does not throw if the task is already completed.
        _tcs?.TrySetResult(result);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (IsVisible)
        {
            if (e.Key == Key.Escape)
            {
                Close(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                Confirm();
                e.Handled = true;
            }
        }

        base.OnKeyDown(e);
    }
}
