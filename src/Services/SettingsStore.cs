using System;
using System.IO;
using System.Text.Json;

namespace SyreLia.Services;

public static class SettingsStore
{
    // Create: where the folder is missing (e.g. no ~/.config), the path would otherwise come back
    // empty and the file would land in the working directory.
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "SyreLia", "settings.json");

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new AppSettings();
            var json = File.ReadAllText(FilePath);
            // A missing file, unreadable JSON, or a literal null all yield defaults. Errors are
            // only logged.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception e)
        {
            Logger.Error(e.Message);
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing to a temp file and then moving it over keeps the previous settings intact if
        // writing fails. Failures here propagate to the caller.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
