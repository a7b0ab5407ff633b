/*
 * An overlay control that asks for a reset code, checks it with the server and hands the outcome
 * to whoever awaits it. ShowAsync clears the view and returns a task, and Close completes that
 * task. The confirm button or Enter runs VerifyAsync, which sends the escaped code through the
 * session's authenticated fetch and closes with true on success. Any other outcome shows a message
 * and leaves the dialog open. Cancel or Escape close with false, and the _verifying flag stops
 * overlapping requests.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SyreLia.Services;

namespace SyreLia.Views;

public partial class ResetCodeVerifyDialog : UserControl
{
    private TaskCompletionSource<bool>? _tcs;
    private bool _verifying;

    public SessionService? Session { get; set; }

    public ResetCodeVerifyDialog() => InitializeComponent();

    public Task<bool> ShowAsync()
    {
        // A second call while a result is still pending returns the same task instead of replacing
        // the source, so the first caller is not left waiting forever.
        if (_tcs?.Task is { IsCompleted: false })
            return _tcs.Task;

        CodeBox.Text = string.Empty;
        HideError();
        SetBusy(false);

        _tcs = new TaskCompletionSource<bool>();
        IsVisible = true;
        // Focus is queued at Input priority so it runs after the visibility change is processed.
        Dispatcher.UIThread.Post(() =>
        {
            Focus();
            CodeBox.Focus();
        }, DispatcherPriority.Input);

        return _tcs.Task;
    }

    private async Task VerifyAsync()
    {
        // Enter and the confirm button both reach here, so a second trigger during a request is
        // dropped.
        if (_verifying)
            return;

        var code = CodeBox.Text?.Trim();
        if (string.IsNullOrEmpty(code))
        {
            ShowError("Shkruani kodin.");
            return;
        }

        if (Session is null)
        {
            ShowError("Sesioni nuk është gati.");
            return;
        }

        _verifying = true;
        SetBusy(true);
        HideError();

        try
        {
            // EscapeDataString keeps characters such as "/" or "?" in the typed code from changing
            // the request path.
            var url = "api/reset-codes/verify/" + Uri.EscapeDataString(code);
            using var res = await Session.FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url));

            if (res.IsSuccessStatusCode)
            {
                Close(true);
                return;
            }

            // Quotes are trimmed so a JSON string body such as "invalid-code" in quotes compares
            // equal to the plain text.
            var body = (await res.Content.ReadAsStringAsync()).Trim('"');
            if (res.StatusCode == HttpStatusCode.BadRequest && body == "invalid-code")
            {
                ShowError("Kodi është i gabuar.");
                CodeBox.SelectAll();
                CodeBox.Focus();
                return;
            }

            // The code is masked in the logged path so it does not appear in logs.
            Logger.HttpError(
                HttpMethod.Get.ToString(),
                "api/reset-codes/verify/***",
                res.StatusCode.ToString(),
                body);
            ShowError(res.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Sesioni ka skaduar.",
                _ => "Verifikimi dështoi.",
            });
        }
        catch (HttpRequestException)
        {
            ShowError("Nuk ka lidhje me internetin.");
        }
        catch (Exception e)
        {
            Logger.Error(e.ToString());
            ShowError("Diçka shkoi gabim.");
        }
        finally
        {
            // Runs on every exit, including the success path that has already hidden the dialog,
            // so a later ShowAsync starts unlocked.
            _verifying = false;
            SetBusy(false);
        }
    }

    private void Close(bool verified)
    {
        IsVisible = false;
        CodeBox.Text = string.Empty;
        // TrySetResult does nothing if the task is already complete, so closing twice does not
        // throw.
        _tcs?.TrySetResult(verified);
    }

    private void SetBusy(bool busy)
    {
        ConfirmButton.IsEnabled = !busy;
        ConfirmButton.Content = busy ? "Duke verifikuar..." : "Verifiko";
        CodeBox.IsReadOnly = busy;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    private void HideError()
    {
        ErrorText.Text = string.Empty;
        ErrorText.IsVisible = false;
    }

    private async void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        await VerifyAsync();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private async void OnCodeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Marking Enter handled stops it from reaching other handlers once verification starts.
        e.Handled = true;
        await VerifyAsync();
    }

    private void OnDialogKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is ignored while a request is in flight, so the dialog cannot close under a
        // running verification.
        if (e.Key != Key.Escape || _verifying)
            return;
        e.Handled = true;
        Close(false);
    }
}
