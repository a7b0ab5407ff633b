/*
 * Shows a modal-style panel for creating or editing a bill reset code tied to a unit, and reports
 * through a task whether a save happened. ShowAsync resets the form, starts loading the unit list
 * in the background and returns a pending task. Save is only enabled after the unit list arrives.
 * OnSaveClick validates the input, sends a POST for a new code or a PATCH for an existing one
 * through Session, and finishes the task through Close. Session must be set before ShowAsync runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.Views
{
    public partial class ResetCodeDialog : UserControl
    {
        /// <summary>
        /// A page with fewer than this many units is treated as the last one, so no further request
        /// is made.
        /// </summary>
        private const int PageSize = 50;
        /// <summary>
        /// Caps the unit fetch at 20 pages, which is at most 1000 units at PageSize 50; anything
        /// beyond is not loaded.
        /// </summary>
        private const int MaxUnitPages = 20;

        private readonly ObservableCollection<ResetCodeUnitOption> _units = new();
        /// <summary>
        /// Replaced on every ShowAsync call; Close completes whichever one is current.
        /// </summary>
        private TaskCompletionSource<bool> _tcs;
        private BillResetCode _editing;
        /// <summary>
        /// Set only after a fully successful load, so the units are fetched once per dialog
        /// instance and a failed load is retried on the next ShowAsync.
        /// </summary>
        private bool _unitsLoaded;
        /// <summary>
        /// Guards against a second submit while a request is in flight, for example an Enter press
        /// during a click-triggered save.
        /// </summary>
        private bool _saving;
        public SessionService Session;
        private MainWindow _mainWindow;

        public ResetCodeDialog()
        {
            InitializeComponent();
            IsVisible = false;
            // The constructor runs before the control is attached to a window, so this lookup can
            // return null; OnLoaded repeats it.
            _mainWindow = this.FindAncestorOfType<MainWindow>();
            UnitCombo.ItemsSource = _units;
            UnitCombo.DisplayMemberBinding = new Avalonia.Data.Binding("Name");
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_mainWindow == null)
            {
                _mainWindow = this.FindAncestorOfType<MainWindow>();
            }
        }

        // existing == null → create a new code. Returns true once it has been saved.
        public Task<bool> ShowAsync(BillResetCode existing = null)
        {
            _editing = existing;
            _saving = false;

            TitleText.Text = existing == null ? "Zero e re" : "Ndrysho zeron";
            CodeLabel.Text = existing == null ? "Kodi" : "Kodi i ri";
            CodeBox.Text = "";
            CodeBox.PlaceholderText = existing == null ? "" : "Lëre bosh që kodi mos të ndryshojë";
            HideError();
            // Kept off until PrepareAsync has the unit list, so a save cannot run against an empty
            // combo box.
            SaveButton.IsEnabled = false;

            _tcs = new TaskCompletionSource<bool>();
            IsVisible = true;
            // Not awaited: the caller gets the task at once while units load;
            // EnsureUnitsLoadedAsync catches its own exceptions.
            _ = PrepareAsync(existing);
            return _tcs.Task;
        }

        private async Task PrepareAsync(BillResetCode existing)
        {
            if (!await EnsureUnitsLoadedAsync())
            {
                ShowError("Nuk mund të ngarkoheshin njësitë.");
                return;
            }
            // When the edited code's unit is not in the loaded list, FirstOrDefault yields null
            // and the user must pick a unit again.
            UnitCombo.SelectedItem = existing == null ? null : _units.FirstOrDefault(u => u.Id == existing.UnitId);
            SaveButton.IsEnabled = true;
            // Posted so the focus request runs after the panel has become visible and laid out.
            Dispatcher.UIThread.Post(() => CodeBox.Focus());
        }

        private async Task<bool> EnsureUnitsLoadedAsync()
        {
            if (_unitsLoaded)
            {
                return true;
            }

            try
            {
                var all = new List<ResetCodeUnitOption>();
                for (var page = 1; page <= MaxUnitPages; page++)
                {
                    var url = $"api/units?page={page}";
                    // The request is built by a lambda, so each call of it yields a fresh message
                    // instead of reusing one.
                    using var res = await Session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url));
                    if (!res.IsSuccessStatusCode)
                    {
                        var err = await res.Content.ReadAsStringAsync();
                        Logger.HttpError(HttpMethod.Get.ToString(), url, res.StatusCode.ToString(), err);
                        // Any failed page discards all pages read so far and leaves _units
                        // unchanged.
                        return false;
                    }

                    var batch = await res.Content.ReadFromJsonAsync<List<ResetCodeUnitOption>>();
                    if (batch == null || batch.Count == 0) break;
                    all.AddRange(batch);
                    // For example, pages of 50, 50 and 23 units stop after the third request with
                    // 123 units.
                    if (batch.Count < PageSize) break;
                }

                // The observable collection is only touched after every page succeeded, so the
                // combo box never shows a partial list.
                _units.Clear();
                foreach (var unit in all)
                {
                    _units.Add(unit);
                }
                _unitsLoaded = true;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                return false;
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Close(false);
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            if (_saving)
            {
                return;
            }

            var code = CodeBox.Text?.Trim();
            if (UnitCombo.SelectedItem is not ResetCodeUnitOption unit)
            {
                ShowError("Fusha \"Njësia\" është e detyrueshme.");
                return;
            }
            if (_editing == null && string.IsNullOrWhiteSpace(code))
            {
                ShowError("Fusha \"Kodi\" është e detyrueshme.");
                return;
            }
            // Editing without touching anything: just close.
            if (_editing != null && unit.Id == _editing.UnitId && string.IsNullOrWhiteSpace(code))
            {
                Close(false);
                return;
            }

            HideError();
            _saving = true;
            SaveButton.IsEnabled = false;

            try
            {
                var isEdit = _editing != null;
                // Copied to a local so the request lambda uses the code being edited at click
                // time, even if ShowAsync later replaces _editing.
                var editing = _editing;
                const string endpoint = "api/reset-codes";
                using var res = await Session.FetchWithAuthAsync(() => editing == null
                    ? new HttpRequestMessage(HttpMethod.Post, endpoint)
                        { Content = JsonContent.Create(new { unitId = unit.Id, code }) }
                    : new HttpRequestMessage(HttpMethod.Patch, endpoint)
                        { Content = JsonContent.Create(new
                        {
                            id = editing.Id,
                            newUnitId = unit.Id,
                            // Null when left blank → the server keeps the existing code.
                            code = string.IsNullOrWhiteSpace(code) ? null : code,
                        }) });

                if (!res.IsSuccessStatusCode)
                {
                    var err = await res.Content.ReadAsStringAsync();
                    Logger.HttpError(isEdit ? HttpMethod.Patch.ToString() : HttpMethod.Post.ToString(),
                        endpoint, res.StatusCode.ToString(), err);
                    ShowError(MapError(res.StatusCode, err));
                    return;
                }

                // Assumes _mainWindow was found by the constructor or OnLoaded; if it is null, the
                // exception lands in the general catch below.
                _mainWindow._notificationManager.Show(new Notification
                {
                    Title = "Sukses",
                    Message = isEdit ? "Zeroja u ndryshua me sukses." : "Zeroja u shtua me sukses.",
                    Type = NotificationType.Success,
                    Expiration = TimeSpan.FromSeconds(8)
                });
                // Closing before finally runs hides the panel, so finally leaves Save disabled
                // after a successful save.
                Close(true);
            }
            catch (HttpRequestException)
            {
                ShowError("Nuk ka lidhje me internetin.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                ShowError("Diçka shkoi gabim.");
            }
            finally
            {
                _saving = false;
                if (IsVisible)
                {
                    SaveButton.IsEnabled = true;
                }
            }
        }

        private static string MapError(HttpStatusCode status, string body)
        {
            // Error tokens in the body are checked before the status code, so a 404 whose body
            // contains unit-not-found still gets the unit-specific message, while a 404 without a
            // token falls to the generic text.
            if (body.Contains("unit-not-found")) return "Njësia nuk u gjet.";
            if (body.Contains("code-not-found")) return "Zeroja nuk u gjet.";
            return status switch
            {
                HttpStatusCode.BadRequest => "Kërkesa është e pavlefshme.",
                HttpStatusCode.InternalServerError => "Gabim në server.",
                _ => "Diçka shkoi gabim."
            };
        }

        private void Close(bool saved)
        {
            IsVisible = false;
            // TrySetResult lets only the first Close decide the result; later calls, such as
            // Escape after a save, change nothing.
            _tcs?.TrySetResult(saved);
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.IsVisible = true;
        }

        private void HideError()
        {
            ErrorText.Text = "";
            ErrorText.IsVisible = false;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close(false);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && !UnitCombo.IsDropDownOpen)
            {
                if (SaveButton.IsEnabled)
                {
                    // Goes through the same _saving and validation checks as a button click.
                    OnSaveClick(this, new RoutedEventArgs());
                }
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

    }
}
