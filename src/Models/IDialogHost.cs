/*
 * Gives dialogs the current session and a notification manager that may be null.
 */
using Avalonia.Controls.Notifications;
using SyreLia.Services;

namespace SyreLia.Models;

public interface IDialogHost
{
    SessionService Session { get; }

    INotificationManager? Notifications { get; }
}
