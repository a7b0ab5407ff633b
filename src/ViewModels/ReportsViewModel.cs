/*
 * Backs the sales report screen: filters for date range, payment type, employee, unit and
 * discounted-only, and results shown either per item or per bill. Generate trims the dates to
 * midnight, clears the previous results and totals, and sends the filter built by BuildFilter. It
 * then copies back Rows or Bills, depending on ShowItems, along with the totals the server sends.
 * Each of the employee and unit lists starts with one option whose value is null. More options are
 * appended a page at a time, and each list keeps its own page counter and loading and done flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Constants;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    // UI bindings (date only)
    [ObservableProperty]
    private DateTimeOffset? fromDate;

    [ObservableProperty]
    private DateTimeOffset? toDate;

    // Payment type filter (option list)
    public ObservableCollection<FilterOption<PaymentType?>> PaymentMethods { get; } = [];

    [ObservableProperty]
    private FilterOption<PaymentType?>? selectedPaymentMethod;

    // Employee filter
    public ObservableCollection<FilterOption<long?>> Employees { get; } = [];

    [ObservableProperty]
    private FilterOption<long?>? selectedEmployee;

    // Unit filter
    public ObservableCollection<FilterOption<long?>> Units { get; } = [];

    [ObservableProperty]
    private FilterOption<long?>? selectedUnit;

    [ObservableProperty]
    private bool onlyDiscounted;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBills))]
    private bool showItems;

    /// <summary>
    /// NotifyPropertyChangedFor on showItems raises a change for ShowBills too, so views bound to
    /// either mode switch together.
    /// </summary>
    public bool ShowBills => !ShowItems;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    // Results
    public ObservableCollection<SalesReportRowDto> Rows { get; } = [];

    public ObservableCollection<SalesReportBillDto> Bills { get; } = [];

    // Totals, as the server sends them
    [ObservableProperty]
    private int billCount;

    [ObservableProperty]
    private decimal grossTotal;

    [ObservableProperty]
    private decimal discountTotal;

    [ObservableProperty]
    private decimal netTotal;

    [RelayCommand]
    public void Clear ()
    {
        ToDate = null;
        FromDate = null;
        // Resets each filter to its first option, which is the null-valued entry added in the
        // constructor.
        SelectedPaymentMethod = PaymentMethods?.FirstOrDefault();
        SelectedEmployee = Employees?.FirstOrDefault();
        SelectedUnit = Units?.FirstOrDefault();
        OnlyDiscounted = false;
    }
    [RelayCommand]
    public async Task Generate ()
    {
        if (FromDate is not null) {
            // Keeps only the calendar day, e.g. 14:30 on some day becomes 00:00 of that day.
            FromDate = FromDate.Value.Date; // 00:00
        }

        if (ToDate is not null) {
            ToDate = ToDate.Value.Date; // 00:00
        }

        ErrorMessage = null;
        IsBusy = true;

        // Rows, Bills and the totals are cleared before the call, so a failed request leaves an
        // empty grid with ErrorMessage set.
        Rows.Clear();
        Bills.Clear();
        BillCount = 0;
        GrossTotal = DiscountTotal = NetTotal = 0;
        SalesReportDto? result;
        try
        {
            // On an exception the message goes to ErrorMessage and the method returns early,
            // leaving the cleared results in place.
            result = await _reports.GetSalesReportAsync(BuildFilter());
        } catch (Exception ex) {
            ErrorMessage = ex.Message;
            IsBusy = false;
            return;
        }

        // ShowItems picks per-item rows (Rows) over per-bill rows (Bills).
        if (result is not null)
        {
            if (ShowItems)
            {
                // A null list from the server is treated as empty.
                foreach (var r in result.Rows ?? [])
                {
                    Rows.Add(r);
                }
            } else
            {
                foreach (var b in result.Bills ?? [])
                {
                    Bills.Add(b);
                }
            }

            // Totals are copied in both view modes.
            BillCount = result.BillCount;
            GrossTotal = result.TotalGross;
            DiscountTotal = result.TotalDiscount;
            NetTotal = result.TotalNet;
        }

        IsBusy = false;
    }


    private readonly ReportsService _reports;
    private readonly LookupService _lookup;
    private readonly SessionService _session;

    public ReportsViewModel (ReportsService reports, LookupService lookup, SessionService session)
    {
        _reports = reports;
        _lookup = lookup;
        _session = session;

        // The first option of each list has a null value, which BuildFilter sends as an empty
        // filter field.
        PaymentMethods =
        [
            new FilterOption<PaymentType?>("Të gjitha", null),
            new FilterOption<PaymentType?>(LabelService.GetPaymentType(PaymentType.Cash), PaymentType.Cash),
            new FilterOption<PaymentType?>(LabelService.GetPaymentType(PaymentType.Card), PaymentType.Card)
        ];
        SelectedPaymentMethod = PaymentMethods.First();

        Employees =
        [
            new FilterOption<long?>("Të gjithë", null),
        ];

        SelectedEmployee = Employees.First();

        Units =
        [
            new FilterOption<long?>("Të gjitha", null),
        ];

        SelectedUnit = Units.First();

        // The first page of each list; the view asks for the next ones as its combo boxes scroll.
        _ = LoadEmployeesPageAsync();
        _ = LoadUnitsPageAsync();
    }

    /// <summary>Server page size: a shorter page is the last one.</summary>
    private const int PageSize = 50;

    /// <summary>
    /// Count of pages already appended; the next request asks for page _employeesPage + 1, so page
    /// numbers start at 1.
    /// </summary>
    private int _employeesPage;
    private bool _employeesLoading;
    private bool _employeesDone;

    private int _unitsPage;
    private bool _unitsLoading;
    private bool _unitsDone;

    /// <summary>
    /// Appends the next employees page. Called on every scroll, so calls while a load runs, and
    /// after the last page, are ignored.
    /// </summary>
    public async Task LoadEmployeesPageAsync ()
    {
        if (_employeesLoading || _employeesDone)
            return;

        _employeesLoading = true;
        try
        {
            var employees = await _lookup.GetEmployeesAsync(_employeesPage + 1);
            // The counter advances only after a successful fetch, so a failed page is requested
            // again on the next call.
            _employeesPage++;
            foreach (var e in employees) {
                Employees.Add(new FilterOption<long?>(e.Username, e.Id));
            }
            // With PageSize 50, a page of 37 marks the list done, while a full page of 50 allows
            // another fetch.
            _employeesDone = employees.Count < PageSize;
        } catch (Exception ex) {
            // Errors are only logged. The finally block clears the loading flag, so a later call
            // tries the same page again.
            Logger.Error(ex.Message);
        } finally {
            _employeesLoading = false;
        }
    }

    /// <summary>Appends the next units page, as LoadEmployeesPageAsync does.</summary>
    public async Task LoadUnitsPageAsync ()
    {
        if (_unitsLoading || _unitsDone)
            return;

        _unitsLoading = true;
        try
        {
            var units = await _lookup.GetUnitsAsync(_unitsPage + 1);
            _unitsPage++;
            foreach (var u in units) {
                Units.Add(new FilterOption<long?>(u.Name, u.Id));
            }
            _unitsDone = units.Count < PageSize;
        } catch (Exception ex) {
            Logger.Error(ex.Message);
        } finally {
            _unitsLoading = false;
        }
    }

    private SalesReportBody BuildFilter ()
    {
        // A reversed range is collapsed onto the end date, e.g. From on the 10th and To on the 5th
        // become both the 5th. Because the assignment goes to the bound property, the date picker
        // shows the change too.
        if (FromDate.HasValue && ToDate.HasValue && FromDate.Value.Date > ToDate.Value.Date) {
            FromDate = ToDate;
        }

        var dateFrom = FromDate.HasValue
            ? DateOnly.FromDateTime(FromDate.Value.Date)
            : (DateOnly?)null;

        var dateTo = ToDate.HasValue
            ? DateOnly.FromDateTime(ToDate.Value.Date)
            : (DateOnly?)null;

        return new SalesReportBody
        {
            From = dateFrom,
            To = dateTo,
            PaymentType = SelectedPaymentMethod?.Value,
            EmployeeId = SelectedEmployee?.Value,
            UnitId = SelectedUnit?.Value,
            OnlyDiscounted = OnlyDiscounted,
            ShowItems = ShowItems
        };
    }
}

public partial class SelectableRow : ObservableObject
{
    /// <summary>
    /// Object wrapped by the row; IsSelected is kept apart from it.
    /// </summary>
    public object Source { get; }

    [ObservableProperty]
    private bool isSelected;

    public SelectableRow (object source)
    {
        Source = source;
    }
}
