/*
 * Backs the settings screen with three bindable properties and two behaviours. Toggling IsDarkMode
 * switches the running app's theme and writes the choice through SettingsStore. The update command
 * asks UpdateService for a newer release and, when one exists, attaches an UpdateDialogViewModel
 * to the MainViewModel of the main window. Failures and the no-update case become toast
 * notifications on the main window's notification manager.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetSparkleUpdater;
using SyreLia.Services;
using SyreLia.Views;
using Avalonia.Controls;


namespace SyreLia.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        private readonly UpdateService _updateService;
        /// <summary>
        /// Used both for its notification manager and for reaching MainViewModel through its
        /// DataContext.
        /// </summary>
        private readonly MainWindow _mainWindow;
        [ObservableProperty]
        public partial bool IsDarkMode { get; set; }
        [ObservableProperty]
        public partial string Version { get; set; } = string.Empty;
        [ObservableProperty]
        public partial bool LoadingUpdates { get; set; } = false;
        public SettingsViewModel(UpdateService updateService, MainWindow mainWindow)
        {
            // IsDarkMode starts false, so on a dark theme this assignment changes it and runs
            // OnIsDarkModeChanged, which reapplies Dark and saves it to the settings store during
            // construction.
            IsDarkMode = App.Current?.ActualThemeVariant == ThemeVariant.Dark;
            _updateService = updateService;
            _mainWindow = mainWindow;
            // Falls back to a fixed text when the assembly carries no informational version
            // attribute.
            Version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? "I Panjohur";
        }
        [RelayCommand]
        private async Task CheckForUpdates()
        {
            try
            {
                // Reset in the finally block, so every exit path clears it, including the early
                // returns and the error path.
                LoadingUpdates = true;
                AppCastItem? item = await _updateService.CheckForUpdatesAsync();

                // A null result means UpdateService found no release newer than the running one.
                if (item == null)
                {
                    _mainWindow._notificationManager.Show(
                            new Notification
                            {
                                Title = "Nuk ka përditësime",
                                Message = "Ju tashmë jeni në versionin e fundit.",
                                Type = NotificationType.Information,
                                Expiration = TimeSpan.FromSeconds(8)
                            });
                    return;
                }

                // If the window's DataContext is not a MainViewModel, the found update is silently
                // not shown.
                if (_mainWindow.DataContext is MainViewModel mainVm)
                {
                    var dialog = new UpdateDialogViewModel(_updateService, item);
                    // Subscribed before the dialog is published, so closing it clears the slot on
                    // MainViewModel.
                    dialog.CloseRequested += () => mainVm.UpdateDialogVm = null;
                    mainVm.UpdateDialogVm = dialog;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                _mainWindow._notificationManager.Show(
                            new Notification
                            {
                                Title = "Gabim",
                                Message = "Kontrolli i përditësimeve dështoi.",
                                Type = NotificationType.Error,
                                Expiration = TimeSpan.FromSeconds(8)
                            });
                return;
            }
            finally
            {
                this.LoadingUpdates = false;
            }
        }
        /// <summary>
        /// Runs only when the value actually changes; it loads the whole settings object before
        /// saving so other stored fields are kept.
        /// </summary>
        partial void OnIsDarkModeChanged(bool value)
        {
            Application.Current!.RequestedThemeVariant = value ? ThemeVariant.Dark : ThemeVariant.Light;
            var settings = SettingsStore.Load();
            settings.Theme = value ? "Dark" : "Light";
            SettingsStore.Save(settings);
        }
    }
}
