/*
 * Main window that shows up to five toast notifications in the bottom-right corner, exposes them
 * and a session as properties, and starts a MainViewModel update check once opened.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;

namespace SyreLia.Views;

public partial class MainWindow : Window, IDialogHost
{
    public WindowNotificationManager? _notificationManager;

    public MainWindow()
    {
        // Built before InitializeComponent, attached to this window.
        _notificationManager = new WindowNotificationManager(this)
        {
            Position = NotificationPosition.BottomRight,
            MaxItems = 5
        };
        InitializeComponent();
    }
    public SessionService? _session;
    public SessionService? Session => _session;
    public INotificationManager? Notifications => _notificationManager;

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The update check runs only when the data context is a MainViewModel, after base
        // OnOpened.
        if (DataContext is MainViewModel vm)
            await vm.CheckForUpdatesOnStartupAsync();
    }
}
