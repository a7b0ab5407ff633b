/*
 * Shows a password confirmation overlay that callers can await. ShowAsync picks a prompt from a
 * source key, clears the form, makes the control visible and returns a task that a button handler
 * completes later. Verify posts the typed password through the Session's authenticated fetch. On a
 * success status the control hides and the task completes with the source key. Cancel hides the
 * control and completes the task with null. Failed checks keep the dialog open and show an error,
 * so the user can try again.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using SyreLia.Models;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Avalonia.Interactivity;
using SyreLia.Services;
using Avalonia.Media.Imaging;
using System.Net;
using System.IO;

namespace SyreLia.Views;

public partial class VerifyPasswordDialog : UserControl
{
    /// <summary>
    /// A new source is created on every ShowAsync call, and a task left pending from an earlier
    /// call is never completed.
    /// </summary>
    private TaskCompletionSource<string?>? _tcs;
    /// <summary>
    /// Holds the key passed to ShowAsync and becomes the task result on success, so the caller can
    /// tell which action was confirmed.
    /// </summary>
    private string Source = string.Empty;
    public SessionService Session = null!;

    public VerifyPasswordDialog()
    {
        InitializeComponent();
        IsVisible = false;
    }

    public Task<string?> ShowAsync(string source)
    {
        _tcs   = new TaskCompletionSource<string?>();

        // An unrecognised source key leaves MessageText showing whatever text it had before.
        switch (source)
        {
            case "employees":
                MessageText.Text = "Verifikoni fjalëkalimin për të modifikuar punonjësit";
                break;
            case "units":
                MessageText.Text = "Verifikoni fjalëkalimin për të modifikuar njësitë";
                break;
            case "close-shift":
                MessageText.Text = "Verifikoni fjalëkalimin për të mbyllur turnin";
                break;
        }
        Source = source;
        ClearForm();
        IsVisible = true;

        // The focus call is posted to the dispatcher, so it runs on a later pass after the
        // visibility change has been processed.
        Dispatcher.UIThread.Post(() => PasswordBox.Focus(), DispatcherPriority.Background);

        return _tcs.Task;
    }

    private void ClearForm()
    {
        ErrorText.IsVisible  = false;
        ErrorText.Text       = "";
        PasswordBox.Text      = "";
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        IsVisible = false;
        // TrySetResult does nothing if the task has already completed, so a repeated cancel is
        // harmless.
        _tcs?.TrySetResult(null);
    }

    private async void OnVerifyClick(object sender, RoutedEventArgs e)
    {
        ErrorText.IsVisible = false;

        var password  = PasswordBox.Text ?? "";

        if (string.IsNullOrEmpty(password)) { ShowError("Fjalëkalimi është i detyrueshëm."); return; }

        // Both buttons stay disabled while the request runs, so no second verify or cancel can
        // complete the task mid-check. The finally block re-enables them on every outcome.
        VerifyButton.IsEnabled = false;
        CancelButton.IsEnabled = false;

        try
        {
            var response = await Session.FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Post, "api/auth/verifyPassword") { Content = JsonContent.Create(password) });

            if (response.IsSuccessStatusCode)
            {
                IsVisible = false;
                _tcs?.TrySetResult(Source);
            }
            else if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                string message = await response.Content.ReadAsStringAsync();
                // Only an exact body of "incorrect-password" gets the wrong-password message, and
                // any other 400 body gets a generic one.
                ShowError(message == "incorrect-password" ? "Fjalëkalimi është i pasaktë." : "Fjalëkalimi nuk mund të verifikohej.");
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                ShowError("Sesioni juaj ka skaduar.");
            }
            else
            {
                ShowError("Diçka shkoi gabim gjatë verifikimit.");
            }
        }
        catch (Exception error)
        {
            // Any thrown exception, including one from an unassigned Session, keeps the dialog
            // open with a generic message, and only the exception's message is logged.
            ShowError("Diçka shkoi gabim gjatë verifikimit.");
            Logger.Error(error.Message);
        }
        finally
        {
            VerifyButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text      = message;
        ErrorText.IsVisible = true;
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the same path as the Verify button, and like it not while a check is pending.
        if (e.Key == Key.Enter && VerifyButton.IsEnabled) OnVerifyClick(sender, e);
    }
}
