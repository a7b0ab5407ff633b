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
using SyreLia.Api;
using SyreLia.Constants;
using SyreLia.Enums;
using SyreLia.Exports;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    // ✅ UI bindings (date only)
    [ObservableProperty]
    private DateTimeOffset? from;

    [ObservableProperty]
    private DateTimeOffset? to;

    // Payment type filter (option list)
    public ObservableCollection<FilterOption<PaymentType?>> PaymentTypes { get; } = [];

    [ObservableProperty]
    private FilterOption<PaymentType?>? selectedPaymentType;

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

    /// <summary>
    /// ShowBills is derived, so changing ShowItems also raises a change for ShowBills.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBills))]
    private bool showItems;

    public bool ShowBills => !ShowItems;

    [ObservableProperty]
    private bool loading;

    [ObservableProperty]
    private string? error;

    // Results
    public ObservableCollection<SalesReportRowDto> Rows { get; } = [];

    public ObservableCollection<SalesReportBillDto> Bills { get; } = [];

    [RelayCommand]
    public void Reset ()
    {
        To = null;
        From = null;
        SelectedPaymentType = PaymentTypes?.FirstOrDefault();
    }
    [RelayCommand]
    public async Task Generate ()
    { // ✅ Fix local time
        // Both dates are truncated to midnight so the pickers hold only the day and the time part
        // is never sent.
        if (From is not null) {
            From = From.Value.Date; // 00:00
        }

        if (To is not null) {
            To = To.Value.Date; // 00:00
        }

        Error = null;
        Loading = true;

        // Rows is cleared before the call, so a failed request leaves an empty grid with Error
        // set.
        Rows.Clear();
        IEnumerable<SalesReportRowDto> result;
        try
        {
            // ShowItems picks per-item rows over per-bill rows; results always go to Rows, never
            // Bills.
            result = await _api.GetSalesReportAsync(ShowItems, BuildFilter());
        } catch (Exception ex) {
            Error = ex.Message;
            Loading = false;
            return;
        }

        if (result.Any())
        {
            foreach (var r in result)
            {
                Rows.Add(r);
            }
        } else
        {
            Error = null;
        }

        Loading = false;
    }


    private readonly IServiceProvider _parentService;
    private readonly ILocalReportsApi _api;

    public ReportsViewModel (IApiService api, IServiceProvider parentService,
        IAppConfigService appConfigService)
    {
        _api = new LocalReportsApi(api);

        _parentService = parentService;

        var employees = parentService.GetRequiredService<Session>().CurrentWorkspace?.Employees;
        var units = parentService.GetRequiredService<Session>().CurrentWorkspace?.Units;

        // The first option of each list has a null value, meaning no filter on that field.
        PaymentTypes =
        [
            new FilterOption<PaymentType?>(null, "Todos"),
            new FilterOption<PaymentType?>(PaymentType.Cash, nameof(PaymentType.Cash)),
            new FilterOption<PaymentType?>(PaymentType.Card, nameof(PaymentType.Card))
        ];
        SelectedPaymentType = PaymentTypes.First();

        Employees =
        [
            new FilterOption<long?>(null, "Todos"),
        ];

        if (employees is not null)
        {
            foreach (var e in employees) {
                Employees.Add(new FilterOption<long?>(e.Id, $"{e.FirstName} {e.LastName}"));
            }
        }

        SelectedEmployee = Employees.First();

        Units =
        [
            new FilterOption<long?>(null, "Todas"),
        ];

        if (units is not null)
        {
            foreach (var u in units) {
                Units.Add(new FilterOption<long?>(u.Id, u.Name));
            }
        }

        SelectedUnit = Units.First();
    }

    private bool BuildFilter ()
    {
        string? paymentType;
        long? employeeId;
        long? billUnitId;

        paymentType = SelectedPaymentType?.Value?.ToString();
        employeeId = SelectedEmployee?.Value;
        billUnitId = SelectedUnit?.Value;


        // An inverted range is collapsed to the single day of To, so 10th to 5th becomes 5th to
        // 5th.
        if (From.HasValue && To.HasValue && From.Value.Date > To.Value.Date) {
            From = To;
        }

        var dateFrom = From.HasValue
            ? DateTime.SpecifyKind(From.Value.Date, DateTimeKind.Local)
            : (DateTime?)null;

        // The end date is made inclusive: the 5th becomes the 5th at 23:59:59.9999999, one tick
        // before the next midnight.
        var dateTo = To.HasValue
            ? DateTime.SpecifyKind(To.Value.Date.AddDays(1).AddTicks(-1), DateTimeKind.Local)
            : (DateTime?)null;

        return true;
    }
}

public partial class SelectableRow : ObservableObject
{
    public object Source { get; }

    [ObservableProperty]
    private bool isSelected;

    public SelectableRow (object source)
    {
        Source = source;
    }
}
