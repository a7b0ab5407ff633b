/*
 * Loads sales from the server one page at a time and turns each sale into a display row. Each row
 * has five fixed cells followed by one cell per product column that the server sends. Managers,
 * meaning employee sessions of manager type, use a separate route. Refresh and LoadAsync share a
 * semaphore and the same guard flags. Paging ends on a 404, an empty list, or a page shorter than
 * PageSize. A failure sets Error and blocks further loading until Refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.Views;

namespace SyreLia.ViewModels;

public partial class SalesViewModel : ObservableObject
{
    private readonly SessionService _session;
    private readonly MainWindow _mainWindow;

    [ObservableProperty]
    public partial ObservableCollection<string> Columns { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<SalesRowDisplay> VisibleSales { get; set; } = [];

    [ObservableProperty]
    public partial string Error { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool Loading { get; set; }

    /// <summary>
    /// Next page to request; it is observable and only advances after rows are appended.
    /// </summary>
    [ObservableProperty]
    public partial int Page { get; set; } = 1;

    /// <summary>
    /// Used both to detect the last page and to number rows continuously across pages.
    /// </summary>
    private const int PageSize = 50;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private bool _hasMore = true;
    private bool _loadFailed = false;
    /// <summary>
    /// Decided once in the constructor; it picks the API route and is passed to the new-sale
    /// dialog.
    /// </summary>
    public bool IsManager = false;

    public SalesViewModel(SessionService session, MainWindow mainWindow)
    {
        _session = session;
        _mainWindow = mainWindow;

        // False for non-employee sessions and when EmployeeSession is null.
        IsManager = session.IsEmployee && session.EmployeeSession?.Type == EmployeeType.Manager;
        LoadAsync();
    }

    [RelayCommand]
    public async Task Refresh()
    {
        // Waits for any running load before resetting, so a late page isn't appended to the
        // cleared table.
        await _loadLock.WaitAsync();

        try
        {
            Page = 1;
            _hasMore = true;
            _loadFailed = false;

            Error = string.Empty;

            // The header stays empty until page 1 arrives and rebuilds it.
            Columns.Clear();
            VisibleSales.Clear();
            Loading = true;


            await LoadPageAsync(1);
        }
        finally
        {
            Loading = false;
            _loadLock.Release();
        }
    }

    [RelayCommand]
    private async Task ShowNewSaleForm()
    {
        await _mainWindow.NewSaleDialog.ShowAsync(IsManager);
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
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

            await LoadPageAsync(Page);
        }
        finally
        {
            Loading = false;
            _loadLock.Release();
        }
    }

    private async Task LoadPageAsync(int page)
    {
        string route = IsManager ? "api/sales/manager" : "api/sales";
        // For example, a manager loading page 2 requests "api/sales/manager?page=2".
        string url = $"{route}?page={page}";

        try
        {
            using var response =
                await _session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url));

            // End reached — API signals this with 404.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 on page 1 means there are no sales at all, so the table is emptied rather
                // than left with old rows.
                _hasMore = false;
                if (page == 1)
                {
                    Columns.Clear();
                    VisibleSales.Clear();
                }
                return;
            }
            else if (!response.IsSuccessStatusCode)
            {
                // The message differs between the first page and later pages.
                Fail(page == 1 ? "Nuk mund të ngarkoheshin shitjet." : "Nuk mund të ngarkoheshin më shumë shitje.");

                var contentErr = await response.Content.ReadAsStringAsync();
                Logger.HttpError(HttpMethod.Get.ToString(), url, response.StatusCode.ToString(), contentErr);

                return;
            }

            var data = await response.Content.ReadFromJsonAsync<SaleResponse>();

            if (data is null || data.SalesList.Count == 0)
            {
                _hasMore = false;
                return;
            }

            var rows = BuildRows(data, page);

            // Only page 1 builds the header: five fixed titles followed by that response's product
            // columns. Later pages reuse this header.
            if (page == 1)
            {
                var columns = new List<string>
                {
                    "Nr. Rendor",
                    "Sasia e shitur",
                    "Shitur më",
                    "Lloji Pagesës",
                    "Klienti"
                };
                columns.AddRange(data.ProductColumns);
                // Assigning a new collection raises a change notification for Columns, so bindings
                // pick up the whole header at once.
                Columns = new ObservableCollection<string>(columns);
                VisibleSales.Clear();
            }

            foreach (var row in rows)
            {
                VisibleSales.Add(row);
            }

            // For example, 50 rows means another request may follow, while 37 rows marks the last
            // page.
            _hasMore = data.SalesList.Count >= PageSize;
            Page++;
        }
        catch (HttpRequestException)
        {
            // Transport failures get a connection message on the first page only.
            Fail(page == 1 ? "Nuk ka lidhje me internetin."
                : "Nuk mund të ngarkoheshin më shumë shitje.");
        }
        catch (Exception ex)
        {
            Fail("Diçka shkoi gabim!");
            Logger.Error(ex.ToString());
        }
    }

    /// <summary>
    /// Builds one row per sale. Numbers continue from earlier pages: on page 3, the third item
    /// (counter 2) gets (3-1)*50+2+1 = 103.
    /// </summary>
    private static List<SalesRowDisplay> BuildRows(SaleResponse data, int page)
    {
        var list = new List<SalesRowDisplay>(data.SalesList.Count);
        var counter = 0;

        foreach (var item in data.SalesList)
        {
            var number = (page - 1) * PageSize + counter + 1;
            counter++;

            var product = item.Product;

            // Falls back to the sale's own date when there is no product. The value is shown in
            // local time as a date only.
            DateTime productDate = product?.CreatedAt ?? item.Sale.CreatedAt;

            productDate = productDate.ToLocalTime();

            var createdAt = productDate.ToString("dd/MM/yyyy");

            list.Add(new SalesRowDisplay
            {
                Id = product?.Id ?? 0,
                CreatedAt = createdAt,

                OrderNumber = Convert.ToUInt64(number),

                Cells =
                [
                    number.ToString(),
                    item.Sale.Quantity.ToString(),
                    item.Sale.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                    item.PaymentType == PaymentType.Cash ? "Para ne dorë" : "Përmes Bankes",
                    item.ClientName,                  
                    ..data.ProductColumns.Select(c =>
                        product?.Data.GetValueOrDefault(c)?.ToString() ?? string.Empty)
                ],
                IsSelected = false
            });
        }

        return list;
    }

    /// <summary>
    /// Only records the failure; no notification is shown here.
    /// </summary>
    private void Fail(string message)
    {
        _loadFailed = true;
        Error = message;
    }
}

public partial class SalesRowDisplay : ProductRowDisplay
{
    [ObservableProperty]
    public partial ulong OrderNumber { get; set; }

    [ObservableProperty]
    public partial ulong PaymentType { get; set; }
}
