/*
 * Loads reset codes from the server one page at a time into VisibleCodes, reporting failures
 * through Error and a window notification. The constructor starts the first load, LoadAsync
 * appends the next page, and Refresh clears the list and reloads page 1. Both entry points go
 * through the same semaphore and set Loading while a request runs. Paging stops when a page comes
 * back empty. After a failure, LoadAsync does nothing until Refresh clears the failure flag. The
 * dialog commands reload the list only when the dialog reports a change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.Views;

namespace SyreLia.ViewModels;

public partial class ResetCodesViewModel : ObservableObject
{
    private readonly MainWindow _mainWindow;
    private readonly SessionService _session;

    [ObservableProperty]
    public partial string Error { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool Loading { get; set; }

    /// <summary>
    /// Lets only one of Refresh or LoadAsync run at a time, so page requests never overlap and
    /// _page advances in order.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    /// <summary>
    /// Next page to request; it moves forward only after a non-empty page has been appended.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Set to false after an empty page. Together with _loadFailed it makes LoadAsync return early
    /// until Refresh resets both.
    /// </summary>
    private bool _hasMore = true;
    private bool _loadFailed;
    private readonly long? _unitId;

    public ObservableCollection<string> Columns { get; } = [];
    public ObservableCollection<BillResetCode> VisibleCodes { get; } = [];

    public ResetCodesViewModel(MainWindow mainWindow, SessionService session)
    {
        _mainWindow = mainWindow;
        _session = session;

        // Not awaited, so the constructor returns before the first page arrives.
        LoadAsync();
    }

    [RelayCommand]
    public async Task Refresh()
    {
        // Waiting here lets an in-flight page finish before the list is cleared, so it can't be
        // appended after the reset.
        await _loadLock.WaitAsync();

        try
        {
            _page = 1;
            _hasMore = true;
            _loadFailed = false;

            Error = string.Empty;

            VisibleCodes.Clear();
            Loading = true;


            // On success LoadPageAsync moves _page from 1 to 2.
            await LoadPageAsync(1);
        }
        finally
        {
            Loading = false;
            _loadLock.Release();
        }
    }

    public async Task LoadAsync()
    {
        // This early check lets repeated calls return without queuing on the lock; it is repeated
        // inside because the state may change while waiting.
        if (Loading || !_hasMore || _loadFailed)
        {
            return;
        }

        await _loadLock.WaitAsync();

        try
        {
            if (Loading || !_hasMore || _loadFailed)
            {
                return;
            }

            Loading = true;
            Error = string.Empty;

            await LoadPageAsync(_page);
        }
        finally
        {
            // Cleared in finally so an exception can't leave the guard blocking later calls.
            Loading = false;
            _loadLock.Release();
        }
    }

    /// <summary>
    /// Appends to VisibleCodes and never clears it. A non-success status or an exception calls
    /// Fail, a null or empty list ends paging, and any other result appends and advances. For
    /// example, page 3 with unit 7 gives "api/reset-codes?page=3&amp;unitId=7".
    /// </summary>
    private async Task LoadPageAsync(int page)
    {
        var url = $"api/reset-codes?page={page}";

        if(_unitId is long unitId)
        {
            url = url + $"&unitId={unitId}";
        }


        try
        {
            using var response = await _session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url));


            if (!response.IsSuccessStatusCode)
            {
                var contentErr = await response.Content.ReadAsStringAsync();
                Logger.HttpError(HttpMethod.Get.ToString(), url, response.StatusCode.ToString(), contentErr);

                Fail();

                return;
            }

            var data = await response.Content.ReadFromJsonAsync<List<BillResetCode>>();

            // An empty page is the only end signal, so after the last full page one more request
            // is made and returns nothing.
            if (data is null || data.Count == 0)
            {
                _hasMore = false;
                return;
            }

            foreach (var s in data)
            {
                VisibleCodes.Add(s);
            }

            _page++;
        }
        catch (Exception ex)
        {
            Logger.Error(ex.ToString());
            Fail();
        }
    }

    /// <summary>
    /// Setting _loadFailed stops further LoadAsync calls. The error also appears in Error and as an
    /// error notification that expires after 8 seconds.
    /// </summary>
    private void Fail()
    {
        _loadFailed = true;
        Error = "Deshtoi shkarkimi i zerove";

        _mainWindow._notificationManager.Show(new Notification
        {
            Title = "Deshtoi shkarkimi",
            Message = "Deshtoi shkarkimi i zerove",
            Type = NotificationType.Error,
            Expiration = TimeSpan.FromSeconds(8)
        });
    }

    [RelayCommand]
    private async Task ShowNewCodeDialog()
    {
        // Passing null opens the dialog for a new code.
        var newCreated = await _mainWindow.ResetCodeDialog.ShowAsync(null);

        if(newCreated)
        {
            await Refresh();
        }
    }

    [RelayCommand]
    private async Task EditCode(BillResetCode code)
    {
        var edited = await _mainWindow.ResetCodeDialog.ShowAsync(code);

        if (edited)
        {
            await Refresh();
        }
    }
}
