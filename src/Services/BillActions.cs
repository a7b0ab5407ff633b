/*
 * Deletes one bill after the user confirms and reports the result as a toast notification. It
 * picks the manager or regular sales endpoint and sends a DELETE through the caller-supplied
 * authenticated fetch. It returns true only when the server answers with a success status; a
 * declined confirmation, a failure status or any exception all yield false.
 */
using System.Net;
using Avalonia.Controls.Notifications;
using SyreLia.Models;
using SyreLia.Views;

namespace SyreLia.Services;

public static class BillActions
{
    public static async Task<bool> DeleteAsync(
        BillListItemDto bill,
        bool isManager,
        Func<Func<HttpRequestMessage>, Task<HttpResponseMessage>> fetchWithAuth,
        ConfirmDialog confirmDialog,
        INotificationManager notifications)
    {
        if (!await confirmDialog.ShowAsync(
                "Fshij faturën",
                "A jeni i sigurt që dëshironi të fshini faturën? Ky veprim nuk mund të kthehet."))
        {
            return false;
        }

        try
        {
            var endpoint = isManager
                ? $"api/sales/manager/bills/{bill.Id}"
                : $"api/sales/bills/{bill.Id}";

            // The request is passed as a factory so fetchWithAuth can create a new
            // HttpRequestMessage for each send, since one message instance cannot be sent by
            // HttpClient twice.
            var response = await fetchWithAuth(() => new HttpRequestMessage(HttpMethod.Delete, endpoint));

            if (!response.IsSuccessStatusCode)
            {
                // Forbidden and NotFound get their own messages, while every other failure status
                // falls back to the generic failure text, shown for 6 seconds.
                Show(notifications, "Gabim", response.StatusCode switch
                {
                    HttpStatusCode.Forbidden => "Nuk keni leje për të fshirë këtë faturë.",
                    HttpStatusCode.NotFound => "Fatura nuk ekziston.",
                    _ => "Fshirja e faturës dështoi."
                }, NotificationType.Error, 6);

                return false;
            }

            Show(notifications, "Sukses", "Fatura u fshi me sukses.", NotificationType.Success, 5);
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not its stack trace, and the user sees the
            // same generic text as for an unmapped status code.
            Logger.Error(ex.Message);

            Show(notifications,
                "Gabim",
                "Fshirja e faturës dështoi.",
                NotificationType.Error,
                6);

            return false;
        }
    }

    private static void Show(
        INotificationManager notifications,
        string title,
        string message,
        NotificationType type,
        int seconds)
        => notifications.Show(new Avalonia.Controls.Notifications.Notification
        {
            Title = title,
            Message = message,
            Type = type,
            Expiration = TimeSpan.FromSeconds(seconds)
        });
}
