/*
 * An in-window overlay form that creates or edits a client and reports the outcome through an
 * awaitable task. ShowAsync fills the boxes from an optional existing client, makes the control
 * visible and returns a task. That task completes with true after a successful save and with false
 * on cancel. Saving checks five required fields, trims each value and sends a POST to create or a
 * PATCH to the client's own path to edit, using the session's authenticated fetch. It then shows a
 * notification on the parent main window for success or for each kind of failure, which is found
 * once the control is loaded.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SyreLia.Models;
using SyreLia.Services;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;

namespace SyreLia.Views;

public partial class NewClientDialog : UserControl
{
    /// <summary>
    /// Must be assigned by the owner before any save, since it performs the authenticated request.
    /// </summary>
    public SessionService Session = null!;
    private MainWindow? _mainWindow;
    /// <summary>
    /// Replaced on every ShowAsync call, so only the latest caller's task receives a result.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;
    /// <summary>
    /// Null means create mode; a value means edit mode for that id, which also selects PATCH and
    /// the id-specific path.
    /// </summary>
    private long? _editingClientId;
    /// <summary>
    /// Blocks overlapping saves while a request is pending; the finally block always resets it.
    /// </summary>
    private bool _isSaving;

    public NewClientDialog()
    {
        InitializeComponent();
        // The control stays hidden until ShowAsync is called.
        IsVisible = false;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Looked up on Loaded rather than in the constructor, because ancestors in the visual tree
        // exist only after the control is attached.
        _mainWindow = this.FindAncestorOfType<MainWindow>();
    }

    public Task<bool> ShowAsync(ClientDto? existing = null)
    {
        // Passing no client clears the id, so a dialog last used for editing returns to create
        // mode.
        _editingClientId = existing?.Id;
        TitleText.Text = existing == null ? "Klient i ri" : "Ndrysho klientin";

        // Every box is reset, to empty for a new client, so text from an earlier use does not
        // carry over.
        NameBox.Text = existing?.Name ?? "";
        CodeBox.Text = existing?.Code ?? "";
        CountryBox.Text = existing?.Country ?? "";
        CityBox.Text = existing?.City ?? "";
        EmailBox.Text = existing?.Email ?? "";
        PhoneBox.Text = existing?.PhoneNumber ?? "";
        UniqueNumberBox.Text = existing?.UniqueNumber ?? "";

        ErrorText.IsVisible = false;
        ErrorText.Text = "";
        IsVisible = true;
        // A fresh source per call; a task from an earlier call that never completed is left
        // pending.
        _tcs = new TaskCompletionSource<bool>();
        return _tcs.Task;
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        IsVisible = false;
        // TrySetResult does not throw if the task was already completed.
        _tcs?.TrySetResult(false);
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // A save already waiting for the server is not sent again, e.g. by a second Enter.
        if (_isSaving) return;
        // Checks stop at the first empty field and show only that field's message; Code and Email
        // are optional.
        if (!RequireField("Emri", NameBox.Text)) return;
        if (!RequireField("Shteti", CountryBox.Text)) return;
        if (!RequireField("Qyteti", CityBox.Text)) return;
        if (!RequireField("Telefoni", PhoneBox.Text)) return;
        if (!RequireField("Numri Unik", UniqueNumberBox.Text)) return;

        // Serialized as JSON with these property names; trimming sends "  x  " as "x".
        var values = new
        {
            Name = NameBox.Text.Trim(),
            Code = CodeBox.Text.Trim(),
            Country = CountryBox.Text.Trim(),
            City = CityBox.Text.Trim(),
            Email = EmailBox.Text.Trim(),
            PhoneNumber = PhoneBox.Text.Trim(),
            UniqueNumber = UniqueNumberBox.Text.Trim()
        };

        // Set only after validation passes, so a failed check never leaves the flag stuck.
        _isSaving = true;
        try
        {
            // For example, editing id 42 targets api/clients/42.
            string path = _editingClientId == null ? "api/clients" : $"api/clients/{_editingClientId}";

            var method = _editingClientId != null ? HttpMethod.Patch : HttpMethod.Post;

            // The dialog stays open on any failure below and the task is left pending, so the user
            // can retry or cancel. The factory builds a fresh message, since a 401 retry cannot
            // resend one already sent.
            using var response = await Session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(method, path) { Content = JsonContent.Create(values) });

            // Each error branch shows a notification, logs the status and response body, and
            // returns without closing.
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification
                {
                    Title = "Gabim",
                    Message = "Kërkesa juaj është gabim.",
                    Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(8)
                });
                var error = await response.Content.ReadAsStringAsync();
                Logger.HttpError(method.ToString(), path, response.StatusCode.ToString(), error);
                return;
            }

            if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
            {
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification
                {
                    Title = "Gabim",
                    Message = "Gabim në server.",
                    Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(8)
                });
                var error = await response.Content.ReadAsStringAsync();
                Logger.HttpError(method.ToString(), path, response.StatusCode.ToString(), error);
                return;
            }

            // Covers any other non-success status, such as 404 or 403.
            if (!response.IsSuccessStatusCode)
            {
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification
                {
                    Title = "Gabim",
                    Message = "Diqka shkoi gabim. Provo përsëri.",
                    Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(8)
                });
                var error = await response.Content.ReadAsStringAsync();
                Logger.HttpError(method.ToString(), path, response.StatusCode.ToString(), error);
                return;
            }

            _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification
            {
                Title = "Sukses",
                Message = _editingClientId == null ? "Klienti u shtua me sukses." : "Klienti u përditësua me sukses.",
                Type = NotificationType.Success,
                Expiration = TimeSpan.FromSeconds(8)
            });

            // Hidden before the task completes, so the awaiting caller resumes with the dialog
            // already closed.
            IsVisible = false;
            _tcs?.TrySetResult(true);
        }
        catch (HttpRequestException)
        {
            // Transport failures, such as no connection, are reported but not logged.
            _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification
            {
                Title = "Gabim",
                Message = "Nuk ka lidhje me internetin",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
        }
        catch (Exception ex) when (ex is not HttpRequestException)
        {
            // Any other exception, including one thrown while reading a response body, logs only
            // its message.
            _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification
            {
                Title = "Gabim",
                Message = "Diqka shkoi gabim.",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
            Logger.Error(ex.Message);
        }
        finally
        {
            _isSaving = false;
        }
    }

    private bool RequireField(string label, string? value)
    {
        // Null, empty and whitespace-only values all count as missing.
        if (string.IsNullOrWhiteSpace(value))
        {
            ShowError($"Fusha \"{label}\" është e detyrueshme.");
            return false;
        }
        // Hides the previous error once a field passes, so a stale message from an earlier attempt
        // disappears.
        ErrorText.IsVisible = false;
        return true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    /// <summary>
    /// Enter from any focused child bubbles up here and starts a save; _isSaving drops repeats
    /// while a request is pending.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            OnSaveClick(this, new RoutedEventArgs());
        base.OnKeyDown(e);
    }
}
