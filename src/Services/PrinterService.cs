using System.Diagnostics;
using System.Runtime.Versioning;

namespace SyreLia.Services;

public sealed record PrinterInfo(string Name, bool IsDefault)
{
    public string Display => IsDefault ? $"{Name}  (parazgjedhur)" : Name;
}

/// <summary>Lists printers and prints a PDF.
///
/// Windows: installed printers come from System.Drawing's printer settings;
/// printing uses a bundled SumatraPDF when present, else the PDF app's
/// registered "printto" shell verb.
///
/// Linux: CUPS via `lpstat`/`lp`. Commands are bounded by a timeout.</summary>
public static class PrinterService
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Installed printers with the system default first.</summary>
    public static Task<List<PrinterInfo>> GetPrintersAsync()
        => OperatingSystem.IsWindows()
            ? Task.Run(GetWindowsPrinters)
            : GetCupsPrintersAsync();

    /// <summary>Returns null on success, or an Albanian error message.</summary>
    public static async Task<string?> PrintPdfAsync(string printerName, byte[] pdf, int copies = 1)
    {
        // Handed to the app async (not waited on), so the file can't be deleted
        // when we return. Keep it briefly, then clean up.
        var path = Path.Combine(Path.GetTempPath(), $"fletepagesa-{Guid.NewGuid():N}.pdf");
        try
        {
            await File.WriteAllBytesAsync(path, pdf);
            return OperatingSystem.IsWindows()
                ? await PrintWindowsAsync(printerName, path, copies)
                : await PrintCupsAsync(printerName, path, copies);
        }
        catch (Exception ex)
        {
            // The system message goes to the log; the user sees a generic one.
            Logger.Error(ex.Message);
            // Any failure while writing the file or starting a print ends here, so callers only
            // ever get null or a message, never an exception.
            return "Printimi dështoi.";
        }
        finally
        {
            // Deletion is not awaited, so the caller returns at once; the shell-verb path hands
            // the file to another app that may still be reading it.
            _ = Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ =>
            {
                // A file still held open by the print app makes Delete throw; that is swallowed so
                // the background task never faults.
                try { File.Delete(path); } catch { /* locked; temp dir clears eventually */ }
            });
        }
    }

    [SupportedOSPlatform("windows")]
    private static List<PrinterInfo> GetWindowsPrinters()
    {
        // A fresh PrinterSettings holds the system default printer's name.
        var defaultName = new System.Drawing.Printing.PrinterSettings().PrinterName;
        return System.Drawing.Printing.PrinterSettings.InstalledPrinters
            .Cast<string>()
            .Select(n => new PrinterInfo(n, n == defaultName))
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name)
            .ToList();
    }

    private static async Task<string?> PrintWindowsAsync(string printer, string path, int copies = 1)
    {
        // Preferred: SumatraPDF next to the .exe.
        var sumatra = Path.Combine(AppContext.BaseDirectory, "SumatraPDF.exe");
        if (File.Exists(sumatra))
        {
            // Copies go in Sumatra's print settings as "Nx", so one process prints them all.
            var (sExit, _, sErr) = await RunAsync(sumatra, ["-print-to", printer,
                "-print-settings", $"{copies}x", "-silent", path]);
            if (sExit == 0) return null;
            Logger.Error($"SumatraPDF {sExit}: {sErr}");
            return "Printimi dështoi.";
        }

        try
        {
            // The printto verb has no copies option, so each copy starts its own print process.
            for (var i = 0; i < copies; i++)
            {
                Process.Start(new ProcessStartInfo(path)
                {
                    Verb = "printto",
                    Arguments = $"\"{printer}\"",
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // Pace successive copies.
                if (i < copies - 1)
                    await Task.Delay(1500);
            }
            // Success here only means the processes started; whether the job printed is not
            // checked.
            return null;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Logger.Error(ex.Message);
            // Thrown when no app registers the printto verb for PDF files.
            return "Nuk u gjet aplikacion PDF që mbështet printimin. Instaloni Adobe Reader ose SumatraPDF.";
        }
    }

    private static async Task<List<PrinterInfo>> GetCupsPrintersAsync()
    {
        // A nonzero exit, including a missing lpstat command reported as -1, yields an empty list
        // rather than an error.
        var (exit, output, _) = await RunAsync("lpstat", ["-e"]);
        if (exit != 0) return [];
        var names = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        string? defaultName = null;
        var (dExit, dOut, _) = await RunAsync("lpstat", ["-d"]); // "system default destination: Foo"
        // With no default set the output has no colon, so every printer stays non-default.
        var colon = dOut.IndexOf(':');
        if (dExit == 0 && colon >= 0) defaultName = dOut[(colon + 1)..].Trim();

        return names
            .Select(n => new PrinterInfo(n, n == defaultName))
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name)
            .ToList();
    }

    private static async Task<string?> PrintCupsAsync(string printer, string path, int copies = 1)
    {
        // ArgumentList passes the printer name as one argument, so names with spaces reach lp
        // unchanged.
        var (exit, _, err) = await RunAsync("lp", ["-d", printer, "-n", copies.ToString(), path]);
        if (exit == 0) return null;
        Logger.Error($"lp {exit}: {err}");
        return "Printimi dështoi.";
    }

    /// <summary>Runs a process and waits at most <see cref="CommandTimeout"/>.
    /// Args are escaped by the runtime, so values with spaces stay one argument.
    /// A null process, a start failure or a timeout becomes an exit -1 result.</summary>
    private static async Task<(int Exit, string Out, string Err)> RunAsync(string file, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        try
        {
            using var process = Process.Start(psi);
            if (process is null) return (-1, "", "process-not-started");

            using var cts = new CancellationTokenSource(CommandTimeout);
            // Both streams are read concurrently before waiting on exit, so a process filling one
            // pipe cannot block forever.
            var outTask = process.StandardOutput.ReadToEndAsync(cts.Token);
            var errTask = process.StandardError.ReadToEndAsync(cts.Token);
            // On timeout this throws OperationCanceledException, caught below as exit -1; the
            // child process is not killed.
            await process.WaitForExitAsync(cts.Token);
            return (process.ExitCode, (await outTask).Trim(), (await errTask).Trim());
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            return (-1, "", ex.Message);
        }
    }
}
