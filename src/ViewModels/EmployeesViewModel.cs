/*
 * Shows a paged list of employees fetched over authenticated HTTP, and lets the user delete,
 * create and edit them. LoadAsync fetches one page at a time and appends it, using Page and
 * _hasMore as the paging cursor. Refresh, create and edit reset that cursor to 1 and reload.
 * Deletes remove rows from the list first and restore a saved copy if the request fails. Selection
 * is tracked as usernames, and DeleteButtonEnabled is kept in step with how many are selected.
 */
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace SyreLia.ViewModels;

public partial class EmployeesViewModel : ObservableObject
{
    /// <summary>
    /// A response with fewer rows than this is taken as the last page: 50 rows keeps _hasMore true,
    /// 49 sets it false.
    /// </summary>
    private const int PageSize = 50;

    private readonly MainWindow _mainWindow;
    private readonly SessionService _session;

    /// <summary>
    /// Starts true so the first page always loads; every path that resets Page to 1 also sets this
    /// back to true.
    /// </summary>
    private bool _hasMore = true;

    [ObservableProperty]
    private ObservableCollection<Employee> _employees = new();

    [ObservableProperty]
    private int _page = 1;

    [ObservableProperty]
    private string _error = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _columns = new()
    {
        "Emri", "Njësia", "Lloji punonjësit", "Krijuar më", "Përditësuar më"
    };

    [ObservableProperty]
    private bool _loading;

    /// <summary>
    /// Holds usernames, not Employee objects, so selection and deletes match rows by Username.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _selectedEmployees = new();

    [ObservableProperty]
    private bool _deleteButtonEnabled;

    [ObservableProperty]
    private bool _isManager;

    public EmployeesViewModel(MainWindow mainWindow, SessionService session)
    {
        _mainWindow = mainWindow;
        _session = session;
        // Computed once here; it picks the manager endpoints for both loading and deleting, and is
        // passed to the create/edit dialog.
        IsManager = _session.IsEmployee && _session.EmployeeSession?.Type == EmployeeType.Manager;

        // Not awaited, so the constructor returns before data arrives; LoadAsync catches its own
        // exceptions.
        _ = LoadAsync();
    }

    [RelayCommand]
    public async Task Refresh()
    {
        Page = 1;
        _hasMore = true;
        SelectedEmployees.Clear();
        DeleteButtonEnabled = false;
        Employees.Clear();
        await LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Drops the call while a load is running, so repeated scroll or refresh triggers cannot
        // append the same page twice; a refresh or save that reset Page while a later page loaded
        // reloads page 1 once that load ends.
        if (Loading) return;
        // Page 1 loads even when _hasMore is false, which is what lets a reset start over.
        if (Page > 1 && !_hasMore) return;
        // Snapshot of the page being requested, compared after the awaits to detect a reset that
        // happened meanwhile.
        var page = Page;

        try
        {
            Loading = true;
            Error = string.Empty;

            var endpoint = IsManager
                ? $"api/employees/manager?page={Page}"
                : $"api/employees?page={Page}";

            // Passes a factory rather than a message, because an HttpRequestMessage instance can
            // be sent only once.
            var response = await _session.FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Get, endpoint));

            if (!response.IsSuccessStatusCode)
            {
                ShowNotification("Gabim", "Diçka shkoi gabim gjatë shkarkimit të punonjësve.", NotificationType.Error);
                return;
            }

            var data = await response.Content.ReadFromJsonAsync<List<Employee>>();
            // The data belongs to an older page if Page was reset during the await, so it is
            // discarded. For example, while page 3 loads, Refresh sets Page to 1, and the page-3
            // rows are dropped here.
            if (Page != page) return;
            if (data == null)
            {
                ShowNotification("Gabim", "Diçka shkoi gabim gjatë shkarkimit të punonjësve.", NotificationType.Error);
                return;
            }

            // Page 1 replaces the whole collection, which raises a change for Employees. Later
            // pages are appended to the existing collection.
            if (Page == 1)
                Employees = new ObservableCollection<Employee>(data);
            else
                foreach (var e in data)
                    Employees.Add(e);

            _hasMore = data.Count >= PageSize;
            // An empty response leaves Page unchanged, so a later call asks for the same page
            // again.
            if (data.Count > 0) Page++;
        }
        catch (HttpRequestException)
        {
            ShowNotification("Gabim", "Nuk ka lidhje me internetin.", NotificationType.Error);
        }
        catch (Exception e)
        {
            ShowNotification("Gabim", "Diçka shkoi gabim gjatë shkarkimit të punonjësve.", NotificationType.Error);
            Logger.Error(e.Message);
        }
        finally
        {
            Loading = false;
            if (Page == 1 && page != 1) await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task DeleteEmployee(Employee employee)
    {
        if (employee is null) return;

        // The copy is taken before the row is removed from the list, so any failure below can put
        // the list back exactly as it was.
        var employeesBackup = new ObservableCollection<Employee>(Employees);
        // Every row whose Username matches is removed, not just the one passed in.
        Employees = new ObservableCollection<Employee>(Employees.Where(e => e.Username != employee.Username));

        try
        {
            var endpoint = IsManager ? "api/employees/manager" : "api/employees";
            var response = await _session.FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Delete, endpoint)
                {
                    Content = JsonContent.Create(new { usernames = new List<string> { employee.Username } })
                });

            if (!response.IsSuccessStatusCode)
            {
                Employees = employeesBackup;
                ShowNotification("Gabim", "Diçka shkoi gabim gjatë fshirjes së punonjësit.", NotificationType.Error);
                return;
            }

            // The deleted username is removed from the selection too, and the delete button's
            // state is recomputed from the count that remains.
            SelectedEmployees.Remove(employee.Username);
            DeleteButtonEnabled = SelectedEmployees.Count > 0;
            ShowNotification("Sukses", "Punonjësi u fshi me sukses.", NotificationType.Success);
        }
        catch (HttpRequestException)
        {
            Employees = employeesBackup;
            ShowNotification("Gabim", "Nuk ka lidhje me internetin.", NotificationType.Error);
        }
        catch (Exception e)
        {
            Employees = employeesBackup;
            ShowNotification("Gabim", "Diçka shkoi gabim gjatë fshirjes së punonjësit.", NotificationType.Error);
            Logger.Error(e.Message);
        }
    }

    [RelayCommand]
    private async Task DeleteSelectedEmployees()
    {
        if (SelectedEmployees.Count == 0) return;

        // The usernames are copied into a list, so the filter and the request body use the same
        // set even if the selection changes during the await.
        var usernamesToDelete = SelectedEmployees.ToList();
        var employeesBackup = new ObservableCollection<Employee>(Employees);
        Employees = new ObservableCollection<Employee>(Employees.Where(e => !usernamesToDelete.Contains(e.Username)));

        try
        {
            // Set after the rows are removed; while it is true, LoadAsync returns early, so no
            // page can be appended in the middle of the delete.
            Loading = true;
            var endpoint = IsManager ? "api/employees/manager" : "api/employees";
            var response = await _session.FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Delete, endpoint)
                {
                    Content = JsonContent.Create(new { usernames = usernamesToDelete })
                });

            if (!response.IsSuccessStatusCode)
            {
                Employees = employeesBackup;
                ShowNotification("Gabim", "Diçka shkoi gabim gjatë fshirjes së punonjësve.", NotificationType.Error);
                return;
            }

            SelectedEmployees.Clear();
            DeleteButtonEnabled = false;
            ShowNotification("Sukses", "Punonjësit u fshinë me sukses.", NotificationType.Success);
        }
        catch (HttpRequestException)
        {
            Employees = employeesBackup;
            ShowNotification("Gabim", "Nuk ka lidhje me internetin.", NotificationType.Error);
        }
        catch (Exception e)
        {
            Employees = employeesBackup;
            ShowNotification("Gabim", "Diçka shkoi gabim gjatë fshirjes së punonjësve.", NotificationType.Error);
            Logger.Error(e.Message);
        }
        finally
        {
            Loading = false;
        }
    }

    [RelayCommand]
    private void UpdateSelectedEmployees(Employee employee)
    {
        if (employee is null) return;

        if (employee.IsSelected)
        {
            // The check keeps a username from being listed twice if the same row reports being
            // selected again.
            if (!SelectedEmployees.Contains(employee.Username))
                SelectedEmployees.Add(employee.Username);
        }
        else
        {
            SelectedEmployees.Remove(employee.Username);
        }

        DeleteButtonEnabled = SelectedEmployees.Count > 0;
    }

    [RelayCommand]
    private async Task ShowNewEmployeeForm()
    {
        // Passing null opens the dialog for a new employee; a null result means nothing was saved,
        // so nothing is reloaded.
        var updated = await _mainWindow.NewEmployeeDialog.ShowAsync(null, IsManager);
        if (updated is null) return;

        // Same reset as Refresh, except that clearing Employees happens in LoadFromFirstPageAsync.
        Page = 1;
        _hasMore = true;
        SelectedEmployees.Clear();
        DeleteButtonEnabled = false;

        await LoadFromFirstPageAsync();
        ShowNotification("Sukses", "Punonjësi u krijua me sukses.", NotificationType.Success);
    }

    [RelayCommand]
    private async Task EditEmployee(Employee employee)
    {
        if (employee is null) return;

        var updated = await _mainWindow.NewEmployeeDialog.ShowAsync(employee, IsManager);
        if (updated is null) return;

        Page = 1;
        _hasMore = true;
        SelectedEmployees.Clear();
        DeleteButtonEnabled = false;

        await LoadFromFirstPageAsync();
        ShowNotification("Sukses", "Punonjësi u ndryshua me sukses.", NotificationType.Success);
    }

    /// <summary>
    /// If a load is already running, LoadAsync returns at once and the list stays empty until that
    /// load's finally block reloads page 1.
    /// </summary>
    private async Task LoadFromFirstPageAsync()
    {
        Employees.Clear();
        await LoadAsync();
    }

    private void ShowNotification(string title, string message, NotificationType type)
    {
        // Each notice is shown through the window's notification manager and expires after 10
        // seconds.
        _mainWindow._notificationManager.Show(new Notification
        {
            Title = title,
            Message = message,
            Type = type,
            Expiration = TimeSpan.FromSeconds(10)
        });
    }
}
