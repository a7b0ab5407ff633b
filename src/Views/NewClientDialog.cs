/*
 * A panel for creating or editing a client. ShowAsync fills the text boxes from an optional
 * existing client, shows the panel and returns a task that a button handler completes later.
 * Saving checks the required fields, then sends the trimmed values as JSON through the session
 * service. A new client is POSTed to api/clients and an edited one is PATCHed to api/clients/{id},
 * and each outcome raises a notification through the ancestor MainWindow. Cancel, or a successful
 * save, hides the panel and completes the task with false or true. The task source and the id of
 * the client being edited are shared by ShowAsync and the handlers, so ShowAsync must run first.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SyreLia.Models;
using SyreLia.Services;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace SyreLia.Views;

public partial class NewClientDialog : UserControl
{
    /// <summary>
    /// Must be assigned by the owner before a save, since OnSaveClick sends every request through
    /// it.
    /// </summary>
    public SyreLia.Services.SessionService Session;
    /// <summary>
    /// Set in OnLoaded. Every notification in OnSaveClick goes through it, so the panel must be
    /// loaded inside a MainWindow before saving.
    /// </summary>
    private MainWindow _mainWindow;

    /// <summary>
    /// Replaced by each ShowAsync call. TrySetResult means only the first completion counts and any
    /// later one is ignored.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;
    /// <summary>
    /// Null means create mode. A value means edit mode and selects both the PATCH method and the
    /// path that carries the id.
    /// </summary>
    private long? _editingClientId;

    public NewClientDialog()
    {
        InitializeComponent();
        // Stays hidden until ShowAsync reveals it.
        IsVisible = false;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        _mainWindow = this.FindAncestorOfType<MainWindow>();
    }

    /// <summary>
    /// With no existing client, every box is cleared and the new-client title is shown. With one,
    /// each box takes its field, and a null field becomes an empty box.
    /// </summary>
    public Task<bool> ShowAsync(ClientDto? existing = null)
    {
        _editingClientId = existing?.Id;
        TitleText.Text = existing == null ? "Klient i ri" : "Ndrysho klientin";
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
        _tcs = new TaskCompletionSource<bool>();
        return _tcs.Task;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        IsVisible = false;
        _tcs?.TrySetResult(false);
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The checks run in order and stop at the first blank field, so only one error shows
            // at a time. Code and Email are not checked and may be empty.
            if (!RequireField("Emri", NameBox.Text)) return;
            if (!RequireField("Shteti", CountryBox.Text)) return;
            if (!RequireField("Qyteti", CityBox.Text)) return;
            if (!RequireField("Telefoni", PhoneBox.Text)) return;
            if (!RequireField("Numri Unik", UniqueNumberBox.Text)) return;
            // The anonymous type's property names are serialized as the JSON keys exactly as
            // written.
            var form = new
            {
                name = NameBox.Text.Trim(),
                code = CodeBox.Text.Trim(),
                country = CountryBox.Text.Trim(),
                city = CityBox.Text.Trim(),
                email = EmailBox.Text.Trim(),
                phoneNumber = PhoneBox.Text.Trim(),
                uniqueNumber = UniqueNumberBox.Text.Trim(),
            };

            
            // For example, editing client 42 gives api/clients/42 with PATCH, while a new client
            // gives api/clients with POST.
            string path =
            _editingClientId == null ? "api/clients" : $"api/clients/{_editingClientId}";

            var request =
                _editingClientId == null
                    ? new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(form) }
                    : new HttpRequestMessage(new HttpMethod("PATCH"), path) { Content = JsonContent.Create(form) };

            HttpResponseMessage response = await Session.FetchWithAuthAsync(() => request);

            // On 400 and 500 the response body is read and logged. The panel then stays open with
            // the task still pending, so the user can correct the form and save again.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
                {
                    Title = "Gabim",
                    Message = "Kërkesa juaj është gabim.",
                    Type = Avalonia.Controls.Notifications.NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(8)
                });

                string error = await response.Content.ReadAsStringAsync();

                Logger.HttpError(
                    request.Method.ToString(),
                    path,
                    response.StatusCode.ToString(),
                    error
                );
                return;
            }

            if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
                {
                    Title = "Gabim",
                    Message = "Gabim në server.",
                    Type = Avalonia.Controls.Notifications.NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(8)
                });

                string error = await response.Content.ReadAsStringAsync();

                Logger.HttpError(
                    request.Method.ToString(),
                    path,
                    response.StatusCode.ToString(),
                    error
                );
                return;
            }

            // Any other failing status gets a generic retry message, plus the same logging.
            if (!response.IsSuccessStatusCode)
            {
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
                {
                    Title = "Gabim",
                    Message = "Diqka shkoi gabim. Provo përsëri.",
                    Type = Avalonia.Controls.Notifications.NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(8)
                });

                string error = await response.Content.ReadAsStringAsync();

                Logger.HttpError(
                    request.Method.ToString(),
                    path,
                    response.StatusCode.ToString(),
                    error
                );
                return;
            }
            else
            {
                _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
                {
                    Title = "Sukses",
                    Message = _editingClientId == null ? "Klienti u shtua me sukses." : "Klienti u përditësua me sukses.",
                    Type = Avalonia.Controls.Notifications.NotificationType.Information,
                    Expiration = TimeSpan.FromSeconds(8)
                });
            }
              

            // Reached only after a success status, so a failed save never completes the task.
            IsVisible = false;
            _tcs?.TrySetResult(true);
        }
        catch (HttpRequestException ex)
        {
            // A transport failure is shown as having no connection. The panel stays open and
            // nothing is logged.
            _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
            {
                Title = "Gabim",
                Message = "Nuk ka lidhje me internetin",
                Type = Avalonia.Controls.Notifications.NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
        }
        catch (Exception ex)
        {
            _mainWindow._notificationManager.Show(new Avalonia.Controls.Notifications.Notification()
            {
                Title = "Gabim",
                Message = "Diqka shkoi gabim.",
                Type = Avalonia.Controls.Notifications.NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
            // Other exceptions, such as one thrown from the session call, are logged by message
            // only, and the panel stays open.
            Logger.Error(ex.Message);
        }
    }

    /// <summary>
    /// A passing field hides the error text, so an earlier message clears once that check succeeds.
    /// </summary>
    private bool RequireField(string label, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            ShowError($"Fusha \"{label}\" është e detyrueshme.");
            return false;
        }

        ErrorText.IsVisible = false;
        return true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter runs the same save path as the Save button. The key event is still handed to
            // the base class afterwards.
            OnSaveClick(this, new RoutedEventArgs());
        }
        base.OnKeyDown(e);
    }
}
