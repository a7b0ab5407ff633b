/*
 * Shows an overlay form for creating or editing an employee and hands the result back to a caller
 * that awaits ShowAsync. ShowAsync records the mode, resets the form through PrepareForm and,
 * outside manager mode, loads every unit page by page before waiting on a TaskCompletionSource.
 * That source completes with null from OnCancelClick, or with an Employee that OnSaveClick builds
 * locally after the server accepts the request. Manager mode hides the unit and type fields and
 * uses the manager endpoints. Validation and request failures only show text in ErrorText, so the
 * dialog stays open and the awaiting caller keeps waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.Views
{
    public partial class NewEmployeeDialog : UserControl
    {
        /// <summary>
        /// Created fresh on each ShowAsync call; cancel completes it with null and a successful
        /// save completes it with the employee, and TrySetResult makes any later completion attempt
        /// a no-op.
        /// </summary>
        private TaskCompletionSource<Employee?>? _tcs;
        /// <summary>
        /// Besides feeding the unit combo, its count gates the Save button in SetBusy, so an empty
        /// list keeps Save disabled outside manager mode.
        /// </summary>
        private List<Unit> _units = new();
        /// <summary>
        /// Must be assigned by the owner before ShowAsync; the null checks in LoadUnitsAsync and
        /// OnSaveClick report an error instead of throwing.
        /// </summary>
        public SessionService Session = null!;
        private Employee? _existingEmployee;
        private bool _isEditMode = false;
        private bool _isManager = false;

        public NewEmployeeDialog()
        {
            InitializeComponent();
            IsVisible = false;

            // The order of these options is relied on by PrepareForm, which selects by index:
            // Regular 0, Manager 1, FinanceClerk 2.
            TypeCombo.ItemsSource = new[]
            {
                new EmployeeTypeOption(EmployeeType.Regular,   "I rregullt"),
                new EmployeeTypeOption(EmployeeType.Manager,   "Menaxher"),
                new EmployeeTypeOption(EmployeeType.FinanceClerk, "Financier"),
            };
        }

        public async Task<Employee?> ShowAsync(Employee? existing = null, bool isManager = false)
        {
            // These three fields are set before PrepareForm because it and every later step branch
            // on them.
            _existingEmployee = existing;
            _isEditMode       = existing != null;
            _isManager        = isManager;

            PrepareForm();

            // RunContinuationsAsynchronously keeps the caller's code after the await from running
            // inline inside TrySetResult, which is called from the click handlers.
            _tcs    = new TaskCompletionSource<Employee?>(TaskCreationOptions.RunContinuationsAsynchronously);
            IsVisible = true;
            // Inputs stay disabled while units load; the SetBusy(false) after it enables Save only
            // in manager mode or once at least one unit has loaded.
            SetBusy(true);

            if (!_isManager)
                await LoadUnitsAsync();

            SetBusy(false);
            UsernameBox.Focus();

            return await _tcs.Task;
        }

        private void PrepareForm()
        {
            ErrorText.Text      = string.Empty;
            ErrorText.IsVisible = false;
            UsernameBox.Text    = string.Empty;
            PasswordBox.Text    = string.Empty;
            ConfirmPasswordBox.Text = string.Empty;
            // Clearing both selections stops values from a previous ShowAsync call carrying over
            // into this one.
            UnitCombo.SelectedItem  = null;
            TypeCombo.SelectedItem  = null;

            TitleText.Text = _isEditMode ? "Ndrysho punonjës" : "Punonjës i ri";

            if (_isManager)
            {
                UnitPanel.IsVisible = false;
                TypePanel.IsVisible = false;
                // The hint is shown only when editing, where a blank password means the current
                // one is kept.
                PasswordHint.IsVisible = _isEditMode;

                if (_isEditMode && _existingEmployee is not null)
                    UsernameBox.Text = _existingEmployee.Username;

                return;
            }

            UnitPanel.IsVisible = true;
            TypePanel.IsVisible = true;

            if (_isEditMode && _existingEmployee is not null)
            {
                UsernameBox.Text              = _existingEmployee.Username;
                PasswordHint.IsVisible        = true;
                // The index follows the option order set in the constructor; any type other than
                // Manager or FinanceClerk falls back to Regular at index 0.
                TypeCombo.SelectedIndex       = _existingEmployee.Type switch
                {
                    EmployeeType.Manager      => 1,
                    EmployeeType.FinanceClerk => 2,
                    _                         => 0
                };
            }
            else
            {
                PasswordHint.IsVisible   = false;
                TypeCombo.SelectedIndex  = 0;
            }
        }

        private async Task LoadUnitsAsync()
        {
            // Reset before fetching so that any failed or early-returning load leaves an empty
            // unit list and, through SetBusy, a disabled Save button.
            UnitCombo.ItemsSource = null;
            UnitCombo.SelectedItem = null;
            _units = new List<Unit>();

            if (Session is null)
            {
                ShowError("Session-i nuk është inicializuar.");
                return;
            }

            try
            {
                var loadedUnits = new List<Unit>();
                var page = 1;

                while (true)
                {
                    // Copied so the request factory captures this iteration's page number rather
                    // than the variable that is incremented at the end of the loop.
                    var currentPage = page;
                    var response = await Session.FetchWithAuthAsync(() =>
                        new HttpRequestMessage(HttpMethod.Get, $"api/units?page={currentPage}"));

                    if (!response.IsSuccessStatusCode)
                    {
                        ShowError("Njësitë nuk mund të ngarkoheshin.");
                        // Returning here skips the assignment to _units, so units from pages
                        // already read are dropped and the list stays empty.
                        return;
                    }

                    var pageItems = await response.Content.ReadFromJsonAsync<List<Unit>>();
                    // A null or empty page ends paging; for exactly 100 units the third request
                    // returns nothing and the loop stops here.
                    if (pageItems is null || pageItems.Count == 0)
                        break;

                    loadedUnits.AddRange(pageItems);

                    // A page with fewer than 50 items is treated as the last one; 120 units take
                    // three requests returning 50, 50 and 20.
                    if (pageItems.Count < 50)
                        break;

                    page++;
                }

                _units = loadedUnits;
                UnitCombo.ItemsSource = _units;

                if (_isEditMode && _existingEmployee is not null)
                    UnitCombo.SelectedItem = _units.FirstOrDefault(u => u.Id == _existingEmployee.UnitId);

                if (_units.Count == 0)
                    ShowError("Nuk ka asnjë njësi të disponueshme.");
            }
            catch (HttpRequestException)
            {
                ShowError("Nuk ka lidhje me internetin.");
            }
            catch (Exception ex)
            {
                ShowError("Diçka shkoi gabim gjatë ngarkimit të njësive.");
                Logger.Error(ex.Message);
            }
        }

        private void EmployeeTypeChanged(object? sender, SelectionChangedEventArgs e)
        {
            // A finance clerk has no unit, matching OnSaveClick, which skips the unit check for
            // that type.
            if (TypeCombo.SelectedItem is EmployeeTypeOption option)
                UnitPanel.IsVisible = option.Value != EmployeeType.FinanceClerk;
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            IsVisible = false;

            // The null-conditional covers a cancel before any ShowAsync call has created the
            // source.
            _tcs?.TrySetResult(null);
        }

        /// <summary>
        /// An async void handler, also called from OnKeyDown on Enter; every failure after the busy
        /// state begins is caught inside, and the finally block restores the controls.
        /// </summary>
        private async void OnSaveClick(object? sender, RoutedEventArgs e)
        {
            HideError();

            // Only the username is trimmed before validation; for example, "  ab  " becomes "ab",
            // whose length of 2 fails the 4-character minimum.
            var username        = UsernameBox.Text?.Trim()        ?? string.Empty;
            var password        = PasswordBox.Text                ?? string.Empty;
            var confirmPassword = ConfirmPasswordBox.Text          ?? string.Empty;

            if (string.IsNullOrWhiteSpace(username))
            {
                ShowError("Emri i përdoruesit është i detyrueshëm.");
                return;
            }

            if (username.Length < 4)
            {
                ShowError("Emri i përdoruesit duhet të ketë së paku 4 karaktere.");
                return;
            }

            // These defaults stand in manager mode, where neither type nor unit is chosen on the
            // form.
            Unit?            selectedUnit = null;
            var              selectedType = EmployeeType.Regular;

            if (!_isManager)
            {
                if (TypeCombo.SelectedItem is not EmployeeTypeOption selectedTypeOption)
                {
                    ShowError("Ju lutem zgjidhni tipin e punonjësit.");
                    return;
                }

                selectedType = selectedTypeOption.Value;

                // A finance clerk is saved with a null unit id.
                if (selectedType != EmployeeType.FinanceClerk)
                {
                    if (UnitCombo.SelectedItem is not Unit unit)
                    {
                        ShowError("Ju lutem zgjidhni njësinë.");
                        return;
                    }

                    selectedUnit = unit;
                }
            }

            if (!_isEditMode)
            {
                // When adding, a password is required, must have at least 8 characters and must
                // equal the confirmation; IsNullOrEmpty lets whitespace count as characters here.
                if (string.IsNullOrEmpty(password))
                {
                    ShowError("Fjalëkalimi është i detyrueshëm.");
                    return;
                }

                if (password.Length < 8)
                {
                    ShowError("Fjalëkalimi duhet të ketë së paku 8 karaktere.");
                    return;
                }

                if (password != confirmPassword)
                {
                    ShowError("Fjalëkalimet nuk përputhen.");
                    return;
                }
            }
            else
            {
                // When editing, a blank or whitespace-only password means no change, and the
                // confirmation is then not compared; otherwise the same length and match rules
                // apply as when adding.
                if (!string.IsNullOrWhiteSpace(password))
                {
                    if (password.Length < 8)
                    {
                        ShowError("Fjalëkalimi duhet të ketë së paku 8 karaktere.");
                        return;
                    }

                    if (password != confirmPassword)
                    {
                        ShowError("Fjalëkalimet nuk përputhen.");
                        return;
                    }
                }
            }

            // Controls are locked during the request; the finally block unlocks them even after
            // the early returns inside the try.
            SetBusy(true);

            try
            {
                if (Session is null)
                {
                    ShowError("Session-i nuk është inicializuar.");
                    return;
                }

                if (_isEditMode)
                {
                    if (_existingEmployee is null)
                    {
                        ShowError("Punonjësi nuk u gjet.");
                        return;
                    }

                    // The old username addresses the record in the URL because the body may carry
                    // a new one; EscapeDataString keeps it a single path segment.
                    var oldUsername = _existingEmployee.Username;

                    var editResponse = _isManager
                        ? await Session.FetchWithAuthAsync(() =>
                            new HttpRequestMessage(HttpMethod.Put, $"api/employees/manager/{Uri.EscapeDataString(oldUsername)}")
                            {
                                Content = JsonContent.Create(new
                                {
                                    username = username,
                                    password = string.IsNullOrWhiteSpace(password) ? null : password
                                })
                            })
                        : await Session.FetchWithAuthAsync(() =>
                            new HttpRequestMessage(HttpMethod.Put, $"api/employees/{Uri.EscapeDataString(oldUsername)}")
                            {
                                Content = JsonContent.Create(new
                                {
                                    username = username,
                                    type = selectedType,
                                    password = string.IsNullOrWhiteSpace(password) ? (string?)null : password,
                                    unitId = selectedUnit?.Id
                                })
                            });

                    if (!editResponse.IsSuccessStatusCode)
                    {
                        // The error body is trimmed and matched against known server codes; any
                        // other text gets a generic message.
                        var raw = (await editResponse.Content.ReadAsStringAsync()).Trim();
                        var msg = raw switch
                        {
                            "employee-exists" => "Ky emër përdoruesi ekziston tashmë.",
                            "employee-not-found" => "Punonjësi nuk u gjet.",
                            "unknown-error-occurred" => "Diçka shkoi gabim në server.",
                            _ => "Diçka shkoi gabim."
                        };
                        ShowError(msg);
                        return;
                    }

                    // The result is built from the form and the previous record rather than from
                    // the response body; in manager mode it keeps the old unit id, or 0 when there
                    // was none, and reports the type as Regular.
                    var updated = new Employee
                    {
                        Id = _existingEmployee.Id,
                        Username = username,
                        UnitId = _isManager ? _existingEmployee.UnitId ?? 0 : selectedUnit?.Id,
                        Type = _isManager ? EmployeeType.Regular : selectedType,
                        CreatedAt = _existingEmployee.CreatedAt,
                        UpdatedAt = DateTime.UtcNow
                    };

                    // Hidden before the task completes so the caller resumes with the dialog
                    // already closed.
                    IsVisible = false;
                    _tcs?.TrySetResult(updated);
                }
                else
                {
                    var addResponse = _isManager
                        ? await Session.FetchWithAuthAsync(() =>
                            new HttpRequestMessage(HttpMethod.Post, "api/employees/manager")
                            {
                                Content = JsonContent.Create(new { username, password })
                            })
                        : await Session.FetchWithAuthAsync(() =>
                            new HttpRequestMessage(HttpMethod.Post, "api/employees")
                            {
                                Content = JsonContent.Create(new
                                {
                                    username,
                                    password,
                                    unitId = selectedUnit?.Id,
                                    type   = (int)selectedType
                                })
                            });

                    if (!addResponse.IsSuccessStatusCode)
                    {
                        var raw = (await addResponse.Content.ReadAsStringAsync()).Trim();
                        var msg = raw switch
                        {
                            "employee-exists"       => "Ky emër përdoruesi ekziston tashmë.",
                            "employee-not-found"    => "Punonjësi nuk u gjet.",
                            "unknown-error-occurred" => "Diçka shkoi gabim në server.",
                            _                       => "Diçka shkoi gabim."
                        };
                        ShowError(msg);
                        return;
                    }

                    // In add mode _existingEmployee is always null, because ShowAsync sets edit
                    // mode exactly when an existing employee is passed; so Id becomes 0, CreatedAt
                    // the current UTC time, and a manager's unit id 0.
                    var created = new Employee
                    {
                        Id        = _existingEmployee?.Id ?? 0,
                        Username  = username,
                        UnitId    = _isManager ? _existingEmployee?.UnitId ?? 0 : selectedUnit?.Id,
                        Type      = _isManager ? EmployeeType.Regular : selectedType,
                        CreatedAt = _existingEmployee?.CreatedAt ?? DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    };

                    IsVisible = false;
                    _tcs?.TrySetResult(created);
                }
            }
            catch (HttpRequestException)
            {
                // A network failure leaves the task incomplete, so the dialog stays open with the
                // message and the user can retry or cancel.
                ShowError("Nuk ka lidhje me internetin.");
            }
            catch (Exception ex)
            {
                ShowError("Diçka shkoi gabim gjatë ruajtjes.");
                Logger.Error(ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            // Save requires not being busy and either manager mode or at least one loaded unit, so
            // a failed unit load blocks saving for other employee types.
            SaveButton.IsEnabled           = !busy && (_isManager || _units.Count > 0);
            CancelButton.IsEnabled         = !busy;
            UsernameBox.IsEnabled          = !busy;
            UnitCombo.IsEnabled            = !busy;
            TypeCombo.IsEnabled            = !busy;
            PasswordBox.IsEnabled          = !busy;
            ConfirmPasswordBox.IsEnabled   = !busy;
        }

        private void ShowError(string message)
        {
            // Errors stay visible until the next save attempt calls HideError or the next
            // ShowAsync resets the form.
            ErrorText.Text      = message;
            ErrorText.IsVisible = true;
        }

        private void HideError()
        {
            ErrorText.Text      = string.Empty;
            ErrorText.IsVisible = false;
        }

        /// <summary>
        /// Enter runs the same path as the Save button, only while that button is enabled, and the
        /// key event is still passed on to the base class.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter && SaveButton.IsEnabled)
                OnSaveClick(this, new RoutedEventArgs());
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Pairs a type with its display label; the combo shows the label through ToString while
        /// save and PrepareForm read Value.
        /// </summary>
        private sealed class EmployeeTypeOption
        {
            public EmployeeType Value { get; }
            public string Label { get; }

            public EmployeeTypeOption(EmployeeType value, string label)
            {
                Value = value;
                Label = label;
            }

            public override string ToString() => Label;
        }
    }
}
