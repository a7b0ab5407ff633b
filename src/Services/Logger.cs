/*
 * Every public method funnels into Write, which prefixes the local time to the millisecond and a
 * level tag before appending under a shared lock. The static constructor resolves and creates the
 * directory once, creating Documents if needed. The file name is recomputed on every write, so
 * entries made after midnight go to the next day's file. Exception and HttpError build multi-line
 * text that is stored as a single ERROR entry.
 */
using System.Net.Http;
using System.Text;

namespace SyreLia.Services;
/// <summary>
/// Appends timestamped lines to one file per local day under Documents/SyreLia/Logs.
/// </summary>
public static class Logger
{
    public static string LogDirectory { get; }

    public static string LogFile =>
        Path.Combine(
            LogDirectory,
            $"{DateTime.Now:yyyy-MM-dd}.log"
        );

    /// <summary>
    /// The lock serializes appends from threads in this process only; it does not coordinate with
    /// other processes writing the same file.
    /// </summary>
    private static readonly object _lock = new();

    static Logger()
    {
        LogDirectory = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.MyDocuments,
                    Environment.SpecialFolderOption.Create
                ),
                "SyreLia",
                "Logs"
            );
            
        Directory.CreateDirectory(LogDirectory);
    }

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Warning(string message)
    {
        Write("WARNING", message);
    }

    public static void Error(string message)
    {
        Write("ERROR", message);
    }

    public static void Exception(Exception ex, string context)
    {
        Write(
            "ERROR",
            $"{context}\n" +
            $"Exception: {ex.GetType().FullName}\n" +
            $"Message: {ex.Message}\n" +
            $"StackTrace:\n{ex.StackTrace}"
        );
    }

    public static void HttpError(
        string method,
        string url,
        string statusCode,
        string? responseBody = null)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"HTTP {method} {url}");
        sb.AppendLine($"StatusCode: {statusCode}");

        // A null, empty or whitespace-only body is left out, so the entry then holds just the
        // method, URL and status lines.
        if (!string.IsNullOrWhiteSpace(responseBody))
        {
            sb.AppendLine($"Response: {responseBody}");
        }

        Write("ERROR", sb.ToString());
    }

    private static void Write(
        string level,
        string message)
    {
        try
        {
            // Embedded line breaks are kept as is, so in a multi-line message only the first line
            // carries the timestamp and level prefix.
            var line =
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] " +
                $"[{level}] {message}{Environment.NewLine}";

            lock (_lock)
            {
                File.AppendAllText(
                    LogFile,
                    line,
                    Encoding.UTF8
                );
            }
        }
        catch
        {
            // Logger must never crash the application
        }
    }
}
