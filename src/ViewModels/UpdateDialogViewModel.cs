/*
 * Walks one update through the dialog states Prompt, Downloading, Installing and Error. The
 * constructor subscribes to the service's progress event, and Later unsubscribes, marks the dialog
 * closed and raises CloseRequested. The update command either opens a download page and closes
 * when self-update is not possible, or downloads and then installs, dropping to Error with a
 * message when either step fails or throws.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetSparkleUpdater;
using SyreLia.Services;

namespace SyreLia.ViewModels;

public partial class UpdateDialogViewModel : ObservableObject
{
    readonly UpdateService _service;
    readonly AppCastItem _update;

    public UpdateDialogViewModel(UpdateService service, AppCastItem update)
    {
        _service = service;
        _update = update;
        _service.ProgressChanged += OnProgress;
    }

    public string VersionText => $"Versioni {_update.Version}";
    /// <summary>
    /// A whitespace-only description counts as no notes, so HasNotes is false.
    /// </summary>
    public string? Notes => string.IsNullOrWhiteSpace(_update.Description) ? null : _update.Description;
    public bool HasNotes => Notes != null;

    /// <summary>
    /// Changing State also raises change notifications for the derived flags, so bindings on them
    /// refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPrompt), nameof(IsDownloading), nameof(IsInstalling),
        nameof(IsError), nameof(CanDismiss))]
    private UpdateDialogState state = UpdateDialogState.Prompt;

    [ObservableProperty] private int progress;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private bool isOpen = true;

    public bool IsPrompt => State == UpdateDialogState.Prompt;
    public bool IsDownloading => State == UpdateDialogState.Downloading;
    public bool IsInstalling => State == UpdateDialogState.Installing;
    public bool IsError => State == UpdateDialogState.Error;

    /// <summary>
    /// Also gates the update command, so a second press during download or install is ignored.
    /// </summary>
    public bool CanDismiss => State is UpdateDialogState.Prompt or UpdateDialogState.Error;

    public event System.Action? CloseRequested;

    void OnProgress(int percent)
    {
        // Posted to the UI thread before touching the bound property; values are clamped, so 130
        // shows as 100 and -4 as 0.
        Dispatcher.UIThread.Post(() => Progress = System.Math.Clamp(percent, 0, 100));
    }

    [RelayCommand]
    async Task UpdateAsync()
    {
        if (!CanDismiss) return;

        // A failure to open the page is only logged, and the dialog closes either way.
        if (!_service.CanSelfUpdate)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://vendor.example/download") { UseShellExecute = true });
            }
            catch (System.Exception e)
            {
                Logger.Error($"Could not open download page: {e}");
            }

            Later();
            return;
        }

        ErrorMessage = string.Empty;
        // Cleared before entering Downloading so a retry from Error starts from zero with no old
        // message.
        Progress = 0;
        State = UpdateDialogState.Downloading;
        try
        {
            if (!await _service.DownloadUpdateAsync(_update))
            {
                Fail("Shkarkimi i përditësimit dështoi. Kontrollo lidhjen dhe provo përsëri.");
                return;
            }

            // On success the method ends with State still Installing; nothing here closes the
            // dialog.
            State = UpdateDialogState.Installing;
            if (!await _service.InstallDownloadedUpdateAsync(_update))
            {
                Fail("Instalimi i përditësimit dështoi. Provo përsëri.");
                return;
            }
        }
        catch (System.Exception e)
        {
            // Exceptions from either step end here; moving to Error makes CanDismiss true again,
            // so the user can retry or close.
            Logger.Error($"Update operation failed: {e}");
            Fail("Përditësimi dështoi. Provo përsëri.");
        }
    }

    [RelayCommand]
    void Later()
    {
        // Unsubscribing here stops progress updates from reaching a dialog that has closed.
        IsOpen = false;
        _service.ProgressChanged -= OnProgress;
        CloseRequested?.Invoke();
    }

    void Fail(string message)
    {
        ErrorMessage = message;
        State = UpdateDialogState.Error;
    }
}
