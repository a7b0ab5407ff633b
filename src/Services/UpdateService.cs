/*
 * Checks for, downloads and installs app updates quietly through a NetSparkle updater with no
 * built-in UI. The constructor picks a per-OS appcast feed, attaches an Ed25519 checker and wires
 * the updater's events. DownloadUpdateAsync starts a download, then awaits a TaskCompletionSource
 * that the finished, error or canceled handler completes with a file path or null.
 * InstallDownloadedUpdateAsync needs that stored path, so calls go check, download, then install.
 * Progress percentages go out through ProgressChanged, and the close-application event shuts the
 * desktop app down on the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using SyreLia.Services;

namespace SyreLia.Services;

public sealed class UpdateService
{
    public const string DownloadPageUrl = "https://vendor.example/download";

    /// <summary>
    /// Read anew on each access, so the SYRELIA_UPDATE_URL environment variable overrides the
    /// default base.
    /// </summary>
    private static string UpdateBaseUrl =>
        Environment.GetEnvironmentVariable("SYRELIA_UPDATE_URL")
        ?? "https://api.vendor.example/updates";

    /// <summary>
    /// Appends an OS folder to the base, e.g. base + "/linux/appcast.xml" on Linux; other systems
    /// throw, and so does the constructor.
    /// </summary>
    private static string GetAppCastUrl()
    {
        if (OperatingSystem.IsWindows())
            return UpdateBaseUrl + "/windows/appcast.xml";
        if (OperatingSystem.IsMacOS())
            return UpdateBaseUrl + "/macos/appcast.xml";
        if (OperatingSystem.IsLinux())
            return UpdateBaseUrl + "/linux/appcast.xml";

        throw new PlatformNotSupportedException("Updates are not supported on this OS.");
    }

    /// <summary>
    /// Handed to the Ed25519 checker to verify signatures of downloaded files.
    /// </summary>
    private const string PublicKey =
        "PUSyho+ZJIngj7OSKQ67XF/cdC9+hTYhJbUwV4c+oTM=";

    private readonly SparkleUpdater _sparkle;

    /// <summary>
    /// Probes write access by creating and deleting a uniquely named empty file in the app folder;
    /// any exception, even from the delete, yields false.
    /// </summary>
    public bool CanSelfUpdate
    {
        get
        {
            try
            {
                var testPath = Path.Combine(
                    AppContext.BaseDirectory,
                    $".write-test-{Guid.NewGuid():N}");

                File.WriteAllText(testPath, string.Empty);
                File.Delete(testPath);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public UpdateService()
    {
        // The running executable's name and folder become the relaunch target after an update.
        var exePath = Environment.ProcessPath!;

        _sparkle = new SparkleUpdater(GetAppCastUrl(), new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, PublicKey)
        )
        {
            UIFactory = null,
            RelaunchAfterUpdate = true,
            RestartExecutableName = Path.GetFileName(exePath),
            RestartExecutablePath = Path.GetDirectoryName(exePath),
            LogWriter = new NetSparkleLogger()
        };
        if (OperatingSystem.IsLinux())
        {
            // Makes the relaunch run the file in the restart folder as a relative path.
            _sparkle.RelaunchAfterUpdateCommandPrefix = "./";
        }

        // These handlers complete the pending download task, so they are attached before any
        // download can start.
        _sparkle.DownloadFinished += OnDownloadFinished;
        _sparkle.DownloadHadError += OnDownloadError;
        _sparkle.DownloadCanceled += OnDownloadCanceled;
        _sparkle.CloseApplication += OnCloseApplication;
        _sparkle.DownloadMadeProgress += OnDownloadProgress;

    }

    public async Task<AppCastItem?> CheckForUpdatesAsync()
    {
        try
        {
            var info = await _sparkle.CheckForUpdatesQuietly();

            Logger.Info(
                $"[UPDATER TEST] Status={info.Status}, Updates={info.Updates.Count}");

            foreach (var update in info.Updates)
            {
                Logger.Info($"[UPDATER TEST] Update Version={update.Version}");
            }

            // Only the first listed update is returned, and only when an update is reported;
            // otherwise, or on any exception, the result is null.
            if (info.Status == UpdateStatus.UpdateAvailable && info.Updates.Count > 0)
                return info.Updates[0];

            return null;
        }
        catch (Exception ex)
        {
            Logger.Error($"[UPDATER TEST] Check failed: {ex}");
            return null;
        }
    }

    public async Task<bool> DownloadUpdateAsync(AppCastItem update)
    {
        // Only one download at a time; a concurrent call returns false at once.
        if (IsDownloading)
            return false;

        IsDownloading = true;
        _downloadedUpdatePath = null;
        // A fresh completion source per download keeps an earlier download's events from
        // completing this one.
        _downloadTcs = new TaskCompletionSource<string?>();

        try
        {
            await _sparkle.InitAndBeginDownload(update);

            // Starting the download does not finish it; this waits for the handlers' result: the
            // path on success, null on error or cancel.
            _downloadedUpdatePath = await _downloadTcs.Task;

            return _downloadedUpdatePath != null;
        }
        catch (Exception ex)
        {
            Logger.Error($"Update download failed: {ex}");
            return false;
        }
        finally
        {
            // Clears the flag after success, failure or exception alike.
            IsDownloading = false;
        }
    }

    public async Task<bool> InstallDownloadedUpdateAsync(AppCastItem update)
    {
        // Fails unless a download has succeeded.
        if (string.IsNullOrWhiteSpace(_downloadedUpdatePath))
            return false;

        try
        {
            await _sparkle.InstallUpdate(update, _downloadedUpdatePath);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error($"Update installation failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Set only by a successful download and cleared when the next download begins.
    /// </summary>
    private string? _downloadedUpdatePath;

    private TaskCompletionSource<string?>? _downloadTcs;
    public bool IsDownloading { get; private set; }
    public event Action<int>? ProgressChanged;

    private void OnDownloadFinished(
        AppCastItem item,
        string path)
    {
        // TrySetResult ignores later calls, so whichever of finished, error or canceled fires
        // first decides the result.
        _downloadTcs?.TrySetResult(path);
    }

    private void OnDownloadError(AppCastItem item, string path, Exception exception)
    {
        Logger.Error($"Download error: {exception}");
        _downloadTcs?.TrySetResult(null);
    }

    private void OnDownloadCanceled(AppCastItem item, string path)
    {
        _downloadTcs?.TrySetResult(null);
    }

    private void OnCloseApplication()
    {
        // Posted to the UI thread; nothing happens unless the app runs with a classic desktop
        // lifetime.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.
                    IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        });
    }

    private void OnDownloadProgress(object sender, AppCastItem item, ItemDownloadProgressEventArgs args)
    {
        ProgressChanged?.Invoke(args.ProgressPercentage);
    }
}
