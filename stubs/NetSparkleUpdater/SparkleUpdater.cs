// Stand-in for NetSparkleUpdater.SparkleUpdater, written from its callers in src/
// (Services/UpdateService.cs); not the real library. Only the members the app uses exist.
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater;

/// <summary>
/// Reads a Sparkle RSS appcast, downloads an enclosure with progress, checks its Ed25519
/// signature and starts it as the installer. The appcast itself is not signed
/// (<see cref="SecurityMode.OnlyVerifySoftwareDownloads"/>); a download without a valid signature
/// is never reported as finished and never started.
/// </summary>
public class SparkleUpdater
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);
    /// <summary>A download fails when no bytes arrive for this long.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly string _appcastUrl;
    private readonly ISignatureVerifier _verifier;
    private CancellationTokenSource? _downloadCts;

    public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
    {
        _appcastUrl = appcastUrl;
        _verifier = signatureVerifier;
    }

    /// <summary>This stand-in has no built-in UI; the app sets this to null.</summary>
    public object? UIFactory { get; set; }
    /// <summary>On Linux/macOS: after the installer and this app have exited, run
    /// RelaunchAfterUpdateCommandPrefix + RestartExecutableName in RestartExecutablePath.
    /// On Windows the installer is left to restart the app.</summary>
    public bool RelaunchAfterUpdate { get; set; }
    public string RestartExecutableName { get; set; } = "";
    public string? RestartExecutablePath { get; set; }
    public string RelaunchAfterUpdateCommandPrefix { get; set; } = "";
    public ILogger? LogWriter { get; set; }

    public event Action<AppCastItem, string>? DownloadFinished;
    public event Action<AppCastItem, string, Exception>? DownloadHadError;
    /// <summary>Raised for a download superseded by a newer InitAndBeginDownload call.</summary>
    public event Action<AppCastItem, string>? DownloadCanceled;
    /// <summary>Raised after the installer has started; the app should exit.</summary>
    public event Action? CloseApplication;
    public event Action<object, AppCastItem, ItemDownloadProgressEventArgs>? DownloadMadeProgress;

    private void Log(string message) => LogWriter?.PrintMessage(message);

    // ── Check ────────────────────────────────────────────────────────────────────────────────

    /// <summary>Items for this OS newer than the running app, newest first. Never throws: any
    /// failure gives CouldNotDetermine.</summary>
    public async Task<UpdateInfo> CheckForUpdatesQuietly()
    {
        try
        {
            var current = CurrentVersion()
                ?? throw new InvalidOperationException("The running app's version is unknown.");
            using var cts = new CancellationTokenSource(CheckTimeout);
            Log($"Checking {_appcastUrl} (running {current})");
            var xml = await Http.GetStringAsync(_appcastUrl, cts.Token);

            var updates = ParseAppCast(xml)
                .Where(i => IsForThisOs(i.OperatingSystem))
                .Select(i => (Item: i, Version: ParseVersion(i.Version)))
                .Where(x => x.Version != null && x.Version > current)
                .OrderByDescending(x => x.Version)
                .Select(x => x.Item)
                .ToList();

            Log($"{updates.Count} update(s) newer than {current}");
            return new UpdateInfo(updates.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, updates);
        }
        catch (Exception ex)
        {
            Log($"Update check failed: {ex.Message}");
            return new UpdateInfo(UpdateStatus.CouldNotDetermine);
        }
    }

    private List<AppCastItem> ParseAppCast(string xml)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(new StringReader(xml), settings);
        var doc = XDocument.Load(reader);
        var baseUri = new Uri(_appcastUrl);

        var result = new List<AppCastItem>();
        foreach (var item in doc.Descendants("item"))
        {
            var enclosure = item.Element("enclosure");
            // Sparkle puts these either on the enclosure or as child elements of the item.
            string? Get(string name) =>
                (string?)enclosure?.Attribute(Sparkle + name) ?? (string?)item.Element(Sparkle + name);

            var url = (string?)enclosure?.Attribute("url");
            if (string.IsNullOrWhiteSpace(url))
            {
                Log($"Skipping item '{(string?)item.Element("title")}' without an enclosure url");
                continue;
            }
            long.TryParse((string?)enclosure?.Attribute("length"), out var length);
            result.Add(new AppCastItem
            {
                Title = ((string?)item.Element("title"))?.Trim(),
                Description = ((string?)item.Element("description"))?.Trim(),
                DownloadLink = new Uri(baseUri, url.Trim()).ToString(),
                Version = Get("version")?.Trim(),
                OperatingSystem = Get("os")?.Trim(),
                DownloadSignature = Get("edSignature")?.Trim(),
                UpdateSize = length
            });
        }
        return result;
    }

    private static bool IsForThisOs(string? os)
    {
        if (string.IsNullOrWhiteSpace(os)) return true;
        os = os.Trim().ToLowerInvariant();
        return OperatingSystem.IsWindows() ? os == "windows"
            : OperatingSystem.IsMacOS() ? os is "macos" or "osx"
            : OperatingSystem.IsLinux() && os == "linux";
    }

    /// <summary>The entry assembly's informational version without "+build" (and "-prerelease").</summary>
    private static Version? CurrentVersion()
    {
        var asm = Assembly.GetEntryAssembly();
        var info = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return ParseVersion(info) ?? Pad(asm?.GetName().Version);
    }

    /// <summary>"1.2" and "1.2.0.0" compare equal (missing parts count as 0).</summary>
    private static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var core = text.Trim().Split('+', '-')[0];
        return Version.TryParse(core, out var v) ? Pad(v) : null;
    }

    private static Version? Pad(Version? v) =>
        v == null ? null : new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    // ── Download ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Downloads the enclosure into a new temp folder, then raises exactly one of
    /// DownloadFinished (signature valid), DownloadHadError or DownloadCanceled. Never throws.</summary>
    public async Task InitAndBeginDownload(AppCastItem item)
    {
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _downloadCts, cts)?.Cancel();
        var path = "";
        try
        {
            if (string.IsNullOrWhiteSpace(item.DownloadLink))
                throw new InvalidOperationException("The update has no download link.");
            var uri = new Uri(item.DownloadLink);
            var name = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
            var dir = Path.Combine(Path.GetTempPath(), "NetSparkleUpdater", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, string.IsNullOrWhiteSpace(name) ? "update" : name);
            Log($"Downloading {uri} to {path}");

            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            idle.CancelAfter(IdleTimeout);
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, idle.Token);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? (item.UpdateSize > 0 ? item.UpdateSize : -1);

            Progress(item, 0, 0, total);
            long received = 0;
            var lastPercent = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(idle.Token))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, idle.Token)) > 0)
                {
                    idle.CancelAfter(IdleTimeout);
                    await target.WriteAsync(buffer.AsMemory(0, read), idle.Token);
                    received += read;
                    var percent = total > 0 ? (int)Math.Min(99, received * 100 / total) : 0;
                    if (percent > lastPercent)
                    {
                        lastPercent = percent;
                        Progress(item, percent, received, total);
                    }
                }
            }
            Progress(item, 100, received, total);
            Log($"Downloaded {received} bytes");

            if (!_verifier.VerifySignatureOfFile(item.DownloadSignature, path))
                throw new InvalidDataException(string.IsNullOrWhiteSpace(item.DownloadSignature)
                    ? "The update has no signature."
                    : "The update's signature is not valid.");

            Log("Signature valid");
            DownloadFinished?.Invoke(item, path);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Log("Download canceled");
            TryDelete(path);
            DownloadCanceled?.Invoke(item, path);
        }
        catch (Exception ex)
        {
            if (ex is OperationCanceledException)
                ex = new TimeoutException($"No data received for {IdleTimeout.TotalSeconds} s.", ex);
            Log($"Download failed: {ex.Message}");
            TryDelete(path);
            DownloadHadError?.Invoke(item, path, ex);
        }
        finally
        {
            Interlocked.CompareExchange(ref _downloadCts, null, cts);
        }
    }

    private void Progress(AppCastItem item, int percent, long received, long total) =>
        DownloadMadeProgress?.Invoke(this, item, new ItemDownloadProgressEventArgs(percent, item, received, total));

    private static void TryDelete(string path)
    {
        try { if (path.Length > 0) File.Delete(path); } catch { /* temp folder; left behind */ }
    }

    // ── Install ──────────────────────────────────────────────────────────────────────────────

    /// <summary>Checks the signature again, starts the file as a detached process and raises
    /// CloseApplication. Throws (and starts nothing) if the file is missing or not validly signed.</summary>
    public Task InstallUpdate(AppCastItem item, string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("The downloaded update is missing.", path);
        if (!_verifier.VerifySignatureOfFile(item.DownloadSignature, path))
            throw new InvalidDataException("The downloaded update's signature is not valid; not installing.");

        if (!OperatingSystem.IsWindows()
            && Path.GetExtension(path).ToLowerInvariant() is ".sh" or ".run" or ".appimage")
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);

        Log($"Starting installer {path}");
        using var installer = Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path)!
        });

        if (RelaunchAfterUpdate && !OperatingSystem.IsWindows() && RestartExecutableName.Length > 0)
            StartRelauncher(installer?.Id);

        CloseApplication?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>A detached shell waits until the installer and this process have exited, then
    /// runs prefix+name from the restart folder.</summary>
    private void StartRelauncher(int? installerPid)
    {
        const string script =
            "while { [ -n \"$1\" ] && kill -0 \"$1\"; } 2>/dev/null || kill -0 \"$2\" 2>/dev/null; do sleep 1; done; " +
            "cd \"$3\" && exec \"$4\"";
        var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        foreach (var arg in new[]
                 {
                     "-c", script, "relaunch", installerPid?.ToString() ?? "", Environment.ProcessId.ToString(),
                     RestartExecutablePath ?? AppContext.BaseDirectory,
                     RelaunchAfterUpdateCommandPrefix + RestartExecutableName
                 })
            psi.ArgumentList.Add(arg);
        using var _ = Process.Start(psi);
        Log($"Relaunch scheduled: {RelaunchAfterUpdateCommandPrefix}{RestartExecutableName} in {psi.ArgumentList[5]}");
    }
}
